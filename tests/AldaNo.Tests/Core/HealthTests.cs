/*
 * Opens a copy of the sample's TMDL folder and checks its health statistics and best-practice
 * findings, and separately how the DAX validator resolves column names inside an iterator. The
 * sample must count 2 tables, 6 columns, 1 measure, 1 hierarchy and 1 active relationship. It must
 * raise MNT001 on Total Sales and ERR001, and give a quality score between 0 and 1.
 */
using AldaNo.Core.Models;
using AldaNo.Core.Services;
using Microsoft.AnalysisServices.Tabular;
using Microsoft.Extensions.Logging.Abstractions;

namespace AldaNo.Tests.Core;

/// <summary>Model health and the best-practice analysis of the working model (F1).</summary>
public sealed class HealthTests : IDisposable
{
    private readonly CoreHost _host = new();

    public void Dispose() => _host.Dispose();

    [Fact]
    public async Task HealthAndBpaRunOnTheSample()
    {
        var model = await _host.Models.OpenTmdlFolderAsync(_host.CopySample().Tmdl);

        var stats = await _host.Get<ModelHealthService>().ComputeWorkingModelAsync(model, projectFolder: null);
        var bpa = _host.Get<BestPracticeAnalyzerService>();
        var report = bpa.Analyze(stats, model.TomModel!.Model, new BpaOptions());
        // The disabled id is written in lowercase while findings report "MNT001", so this only
        // passes if the disabled rule ids are matched without regard to case.
        var withoutMnt001 = bpa.Analyze(stats, model.TomModel.Model, new BpaOptions(DisabledRuleIds: ["mnt001"]));

        Assert.Equal((2, 6, 1, 1, 1), (stats.TotalTables, stats.TotalColumns, stats.TotalMeasures, stats.TotalHierarchies, stats.ActiveRelationships));
        Assert.Contains(report.Findings, f => f.RuleId == "MNT001" && f.ObjectPath.Contains("Total Sales"));
        Assert.Contains(report.Findings, f => f.RuleId == "ERR001");
        Assert.InRange(report.ModelQualityScore, 0, 1);
        Assert.DoesNotContain(withoutMnt001.Findings, f => f.RuleId == "MNT001");
    }

    [Fact]
    public async Task AnUnqualifiedColumnOfAnIteratedTableIsKnownAndAMissingOneIsNot()
    {
        var db = (await _host.Models.OpenTmdlFolderAsync(_host.CopySample().Tmdl)).TomModel!;
        // Inside SUMX(Sales, ...), the bare [Amount] names a column of the iterated Sales table
        // and counts as known. [Nope] is found nowhere, so exactly one DAX007 issue is expected,
        // and it is on Broken.
        db.Model.Tables["Product"].Measures.Add(new Measure { Name = "Iterated", Expression = "SUMX(Sales, [Amount])" });
        db.Model.Tables["Product"].Measures.Add(new Measure { Name = "Broken", Expression = "SUMX(Sales, [Nope])" });

        var result = new DaxValidationService(NullLogger<DaxValidationService>.Instance).ValidateModel(db);

        Assert.Contains("Broken", Assert.Single(result.Issues, i => i.Code == "DAX007").ObjectPath);
    }
}
