/*
 * Compares two databases as TMDL file diffs, then builds a merged Database from the files the
 * caller selects.
 */
using Microsoft.AnalysisServices.Tabular;

namespace AldaNo.Core.Services.Interfaces;

public interface IModelDiffService
{
    List<ModelFileDiff> DiffAsTmdl(Database local, Database remote);
    Database BuildMergedModel(Database local, Database remote, IReadOnlyCollection<string> selectedFiles);
}
