/*
 * Holds the dashboard component's per-instance state: computed stats and a BpaReport, a busy flag,
 * error text, view selections, and a nullable timer and cancellation source, both null until
 * assigned.
 */
using Microsoft.AnalysisServices.Tabular;
using Microsoft.AspNetCore.Components;
using MudBlazor;
using AldaNo.Core.Models;
using AldaNo.Core.Services;

namespace AldaNo.UI.Components;

public partial class ModelHealthDashboard : ComponentBase, IDisposable
{
    private const string WorkingModelSource = "Working Model";

    private ModelHealthStats? _stats;
    private BpaReport? _report;
    private bool _isComputing;
    private Guid? _stateModelId;
    private string? _error;
    private bool _showDrift;
    private int _activeTab;
    private string? _expandedTable;
    private System.Threading.Timer? _debounce;
    private CancellationTokenSource? _cts;
    private PublishValidationResult? _sourceValidation;
}
