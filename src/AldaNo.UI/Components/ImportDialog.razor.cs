/*
 * Renders a four-tab MudBlazor dialog with RenderTreeBuilder that imports a tabular semantic model
 * and saves it into a chosen or newly created project. The model can come from a PBIX file, a
 * Power BI/Fabric workspace, an Azure Analysis Services XMLA endpoint or an SSAS server. Each tab
 * fills its own source fields through async handlers that call the auth and import services, set
 * loading and error flags, and let the next render show the outcome; the two server tabs share one
 * set of XMLA fields. The project picker, model name and save format apply to every tab and feed
 * GetEffectiveSavePath, which both the path preview and ImportAsync use. ImportAsync runs in a
 * fixed order: duplicate check, project creation or switch, source-specific import and save,
 * manifest update, then closing the dialog with the resulting model state.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using AldaNo.Core.Models;
using AldaNo.Core.Services;
using AldaNo.Core.Services.Interfaces;
using BelveFen.TelemetryForge.Desktop;
using AldaNo.UI.Services;

namespace AldaNo.UI.Components;

/// <summary>
/// Not a partial class, so the whole UI comes from the BuildRenderTree override below; every visual
/// change is made in the Render* methods.
/// </summary>
public class ImportDialog : ComponentBase
{
    /// <summary>
    /// Cascaded by the MudBlazor dialog host; Close and Cancel use ?. so a missing host does not
    /// throw.
    /// </summary>
    [CascadingParameter] private IMudDialogInstance? MudDialog { get; set; }
    [Inject] private IFeatureTracker FeatureTracker { get; set; } = null!;
    [Inject] private NotificationService Notifications { get; set; } = null!;
    [Inject] private IModelService ModelService { get; set; } = null!;
    [Inject] private ModelSessionService ModelSessionService { get; set; } = null!;
    [Inject] private ProjectLauncher ProjectLauncher { get; set; } = null!;
    [Inject] private ProjectService ProjectService { get; set; } = null!;
    [Inject] private DebugLogService DebugLogService { get; set; } = null!;
    [Inject] private INativeDialogService NativeDialogs { get; set; } = null!;
    [Inject] private IPbixImportService PbixImportService { get; set; } = null!;
    [Inject] private IAuthService AuthService { get; set; } = null!;
    [Inject] private IImportService ImportService { get; set; } = null!;

    // Tab indices
    private const int TabPbix = 0;
    /// <summary>
    /// These values must match the order in which panels are added in RenderDialogContent, because
    /// _activeTab is bound to MudTabs' ActivePanelIndex, which counts panels by position;
    /// reordering panels without changing these would make CanImport, GetDefaultModelName and
    /// ImportAsync act on the wrong source.
    /// </summary>
    private const int TabFabric = 1;
    private const int TabXmla = 2;
    private const int TabSsas = 3;
    /// <summary>
    /// Starts at 0, the PBIX tab. ImportAsync treats anything other than PBIX and Fabric as
    /// XMLA/SSAS, so it relies on CanImport returning false for unknown indices.
    /// </summary>
    private int _activeTab;

    // New project fields
    private const string NewProjectOption = "__new__";
    /// <summary>
    /// Holds either a project Id as text, matched against Id.ToString() in the project lookups, or
    /// the NewProjectOption sentinel; an empty string counts as no project in HasValidProject.
    /// </summary>
    private string _selectedProjectOption = "";
    /// <summary>
    /// Used only while the sentinel is selected; it names the new project folder that is created
    /// under _savePath.
    /// </summary>
    private string _newProjectName = "";

    // PBIX tab
    private string _pbixPath = "";

    // XMLA/SSAS tabs
    private string _xmlaServer = "";
    /// <summary>
    /// The server text, database list, selection and flags are shared by the Azure Analysis
    /// Services and SSAS tabs, so a connection made on one tab carries over when switching to the
    /// other.
    /// </summary>
    private List<string> _xmlaDatabases = new();
    private bool _xmlaConnecting;
    private string? _xmlaError;
    /// <summary>
    /// Set only by the database select and reset to null on every Connect, so a selection cannot
    /// outlive the server it came from.
    /// </summary>
    private string? _xmlaSelectedDb;

    // Fabric tab
    private string _fabricLoadingMessage = "";
    /// <summary>
    /// Workspaces load first; models are then loaded for the selected workspace and cleared
    /// whenever the workspace changes or the workspaces reload.
    /// </summary>
    private List<FabricWorkspace> _fabricWorkspaces = new();
    private List<FabricImportModel> _fabricModels = new();
    /// <summary>
    /// One busy flag covers sign-in, workspace loading and model loading; it disables the Fabric
    /// controls and shows _fabricLoadingMessage beside a spinner.
    /// </summary>
    private bool _fabricLoading;
    private string? _fabricError;
    private FabricWorkspace? _selectedWorkspace;
    private FabricImportModel? _selectedModel;

    // Common save fields
    private string _savePath = "";
    /// <summary>
    /// _savePath is the base directory only for a new project; for an existing project the target
    /// comes from the project's FolderPath. _modelName may stay blank, in which case
    /// GetEffectiveModelName falls back to the source's own name.
    /// </summary>
    private string _modelName = "";
    private ModelFormat _saveFormat = ModelFormat.Tmdl;

    // Import state
    private bool _importing;
    /// <summary>
    /// _importProgress is written by the IProgress callback created in ImportAsync; _importError
    /// appears as an alert under the form and is cleared when a new import starts.
    /// </summary>
    private string _importProgress = "";
    private string? _importError;

    /// <summary>
    /// Sample paths used only as text field placeholders.
    /// </summary>
    private static string PbixPathExample => AldaNo.Core.Helpers.PathExample.File("report.pbix");
    private static string BaseDirExample => AldaNo.Core.Helpers.PathExample.Folder;

    protected override void OnInitialized()
    {
        // Preselects the active project, or the new-project option when no project is open.
        _selectedProjectOption = ProjectService.ActiveProject?.Id.ToString() ?? NewProjectOption;

        // Prefills the base directory with the parent of the active project's folder, so a new
        // project lands beside it: D:\Projects\Alpha gives D:\Projects. With no active project or
        // an empty FolderPath, _savePath stays empty.
        var activeFolderPath = ProjectService.ActiveProject?.FolderPath;
        if (!string.IsNullOrEmpty(activeFolderPath))
        {
            _savePath = Path.GetDirectoryName(activeFolderPath) ?? "";
        }
    }

    /// <summary>
    /// True for the sentinel only once a new project name is typed, or for any other non-blank
    /// value; it does not check that the Id still exists in ProjectService.Projects.
    /// </summary>
    private bool HasValidProject =>
        (_selectedProjectOption == NewProjectOption && !string.IsNullOrWhiteSpace(_newProjectName)) ||
        (_selectedProjectOption != NewProjectOption && !string.IsNullOrWhiteSpace(_selectedProjectOption));

    /// <summary>
    /// Drives the Import button's Disabled state. Shared checks come first: a valid project choice,
    /// a model name the validator accepts (null means no error), and a non-empty target path, which
    /// for an existing project also needs an effective model name.
    /// </summary>
    private bool CanImport
    {
        get
        {
            if (!HasValidProject
                || AldaNo.Core.Helpers.ModelFileNameValidator.Validate(_modelName) != null
                || string.IsNullOrWhiteSpace(GetEffectiveSavePath()))
                return false;

            // Each source then needs its own input. XMLA/SSAS also needs a non-empty database
            // list; both the list and the selection are reset when Connect starts, so an old
            // selection cannot pass during a new connection.
            return _activeTab switch
            {
                TabPbix => !string.IsNullOrWhiteSpace(_pbixPath),
                TabFabric => _selectedModel != null,
                TabXmla or TabSsas => !string.IsNullOrWhiteSpace(_xmlaSelectedDb) && _xmlaDatabases.Count > 0,
                _ => false,
            };
        }
    }

    /// <summary>
    /// Clearing the typed name means returning to the new-project option later starts blank, so
    /// HasValidProject needs a fresh name.
    /// </summary>
    private void OnProjectOptionChanged(string value)
    {
        _selectedProjectOption = value;
        _newProjectName = "";
    }

    // ---------------------------------------------------------------
    // Layout
    // ---------------------------------------------------------------
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Content and actions are passed as RenderFragments bound to the methods below, so every
        // render of this component rebuilds both from the current field values.
        builder.OpenComponent<MudDialog>(0);
        builder.AddComponentParameter(1, "Style", "min-width:560px");
        builder.AddComponentParameter(2, "DialogContent", (RenderFragment)RenderDialogContent);
        builder.AddComponentParameter(3, "DialogActions", (RenderFragment)RenderDialogActions);
        builder.CloseComponent();
    }

    /// <summary>
    /// Lays out the source tabs first, then the project, model name and format fields that apply
    /// whichever tab is active, then the path preview, progress row and error alert.
    /// </summary>
    private void RenderDialogContent(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudTabs>(0);
        builder.AddComponentParameter(1, "Elevation", 0);
        builder.AddComponentParameter(2, "Rounded", true);
        builder.AddComponentParameter(3, "ApplyEffectsToContainer", true);
        builder.AddComponentParameter(4, "Class", "mb-2");
        builder.AddComponentParameter(5, "ActivePanelIndex", _activeTab);
        // Two-way binding of the active tab; switching tabs changes which source CanImport,
        // GetDefaultModelName and ImportAsync use, while each tab keeps its own fields.
        builder.AddComponentParameter(6, "ActivePanelIndexChanged", EventCallback.Factory.Create<int>(this, value => _activeTab = value));
        builder.AddComponentParameter(7, "ChildContent", (RenderFragment)(tabs =>
        {
            // The numbers passed here are only render-tree sequence numbers; MudTabs indexes
            // panels by the order they are added, which is what the Tab* constants mirror.
            RenderTabPanel(tabs, 0, "PBIX File", RenderPbixTab);
            RenderTabPanel(tabs, 1, "Power BI & Fabric", RenderFabricTab);
            // Both server tabs reuse RenderServerTab and differ only in the texts passed in.
            RenderTabPanel(tabs, 2, "Azure Analysis Services", panel => RenderServerTab(panel,
                "Connect to Azure Analysis Services via XMLA. Signs in with your Microsoft (Entra ID) account.",
                "Server URL",
                "asazure://<region>.asazure.windows.net/<server>"));
            RenderTabPanel(tabs, 3, "SQL Server Analysis Services", panel => RenderServerTab(panel,
                "Connect to an on-prem SQL Server Analysis Services (SSAS) tabular server. Uses Integrated Windows authentication.",
                "Server",
                "servername  or  servername\\InstanceName"));
        }));
        builder.CloseComponent();

        builder.OpenComponent<MudDivider>(8);
        builder.AddComponentParameter(9, "Class", "mb-3");
        builder.CloseComponent();

        builder.OpenComponent<MudSelect<string>>(10);
        builder.AddComponentParameter(11, "Value", _selectedProjectOption);
        builder.AddComponentParameter(12, "ValueChanged", EventCallback.Factory.Create<string>(this, OnProjectOptionChanged));
        builder.AddComponentParameter(13, "Label", "Add to Project");
        builder.AddComponentParameter(14, "Class", "mb-2");
        builder.AddComponentParameter(15, "Disabled", _importing);
        builder.AddComponentParameter(16, "ChildContent", (RenderFragment)(items =>
        {
            // Projects are listed by SortOrder, each item's value being the Id text stored in
            // _selectedProjectOption, with the new-project entry always last.
            foreach (var project in ProjectService.Projects.OrderBy(p => p.SortOrder))
                RenderSelectItem(items, 0, project.Id.ToString(), project.Name);
            RenderSelectItem(items, 1, NewProjectOption, "+ New Project…");
        }));
        builder.CloseComponent();

        // New-project fields appear only for the sentinel; the base directory field edits the same
        // _savePath that OnInitialized prefilled.
        if (_selectedProjectOption == NewProjectOption)
        {
            RenderTextField(builder, 17, "New Project Name", "My Project", _newProjectName, value => _newProjectName = value, "mb-2", _importing, required: true);

            builder.OpenElement(18, "div");
            builder.AddAttribute(19, "class", "d-flex align-center gap-2 mb-1");
            RenderTextField(builder, 20, "Base Directory", BaseDirExample, _savePath, value => _savePath = value, "flex-1", _importing, required: true);
            // Browse is offered only when a native dialog service is present; otherwise the path
            // has to be typed.
            if (NativeDialogs != null)
                RenderBrowseButton(builder, 21, Icons.Material.Filled.Folder, BrowseAsync);
            builder.CloseElement();
        }

        // The placeholder shows the name that will be used if the field stays blank, taken from
        // the current tab's source.
        var defaultModelName = GetDefaultModelName();
        builder.OpenComponent<MudTextField<string>>(22);
        builder.AddComponentParameter(23, "Label", "Model Name");
        builder.AddComponentParameter(24, "Placeholder", string.IsNullOrWhiteSpace(defaultModelName) ? "Select a source above first" : defaultModelName);
        builder.AddComponentParameter(25, "HelperText", "Leave blank to keep the source's name");
        // Same validator CanImport uses, so the field's error text and the disabled Import button
        // agree.
        builder.AddComponentParameter(26, "Validation", new Func<string, string?>(value => AldaNo.Core.Helpers.ModelFileNameValidator.Validate(value)));
        builder.AddComponentParameter(27, "Immediate", true);
        builder.AddComponentParameter(28, "Class", "mb-2");
        builder.AddComponentParameter(29, "Disabled", _importing);
        builder.AddComponentParameter(30, "Value", _modelName);
        builder.AddComponentParameter(31, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _modelName = value));
        builder.CloseComponent();

        builder.OpenComponent<MudSelect<ModelFormat>>(32);
        builder.AddComponentParameter(33, "Label", "Save Format");
        builder.AddComponentParameter(34, "Class", "mb-2");
        builder.AddComponentParameter(35, "Disabled", _importing);
        builder.AddComponentParameter(36, "Value", _saveFormat);
        builder.AddComponentParameter(37, "ValueChanged", EventCallback.Factory.Create<ModelFormat>(this, value => _saveFormat = value));
        builder.AddComponentParameter(38, "ChildContent", (RenderFragment)(items =>
        {
            RenderSelectItem(items, 0, ModelFormat.Tmdl, "TMDL (Folder)");
            RenderSelectItem(items, 1, ModelFormat.Bim, "BIM (Single File)");
        }));
        builder.CloseComponent();

        // Computed with GetEffectiveSavePath, the same method ImportAsync uses for the save
        // target; the caption is hidden while no target can be formed.
        var previewPath = GetEffectiveSavePath();
        if (!string.IsNullOrWhiteSpace(previewPath))
        {
            builder.OpenComponent<MudText>(39);
            builder.AddComponentParameter(40, "Typo", Typo.caption);
            builder.AddComponentParameter(41, "Color", Color.Secondary);
            builder.AddComponentParameter(42, "Class", "mb-2");
            builder.AddComponentParameter(43, "ChildContent", (RenderFragment)(text =>
            {
                text.AddContent(0, "Files will be saved to: ");
                text.OpenElement(1, "strong");
                text.AddContent(2, previewPath);
                text.CloseElement();
            }));
            builder.CloseComponent();
        }

        // Shown only while an import runs; its text follows the progress reports.
        if (_importing)
            RenderProgressRow(builder, 44, "d-flex align-center gap-2 mt-2", _importProgress);

        if (_importError != null)
            RenderErrorAlert(builder, 45, _importError, "mt-2");
    }

    private void RenderDialogActions(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudButton>(0);
        builder.AddComponentParameter(1, "Variant", Variant.Outlined);
        builder.AddComponentParameter(2, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
        builder.AddComponentParameter(3, "Disabled", _importing);
        builder.AddComponentParameter(4, "ChildContent", TextContent("Cancel"));
        builder.CloseComponent();

        builder.OpenComponent<MudButton>(5);
        builder.AddComponentParameter(6, "Color", Color.Primary);
        builder.AddComponentParameter(7, "Variant", Variant.Filled);
        builder.AddComponentParameter(8, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ImportAsync));
        // Disabled both while inputs are incomplete and while an import runs, which keeps a second
        // import from starting on top of the first.
        builder.AddComponentParameter(9, "Disabled", !CanImport || _importing);
        builder.AddComponentParameter(10, "ChildContent", (RenderFragment)(content =>
        {
            if (_importing)
                content.AddMarkupContent(0, "<span>Importing…</span>");
            else
                content.AddMarkupContent(1, "<span>Import</span>");
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// The PBIX path can be typed or chosen with the file picker; either way only _pbixPath
    /// changes, which also changes the default model name.
    /// </summary>
    private void RenderPbixTab(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "pa-2 pt-4");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "d-flex align-center gap-2 mb-2");
        builder.OpenComponent<MudText>(4);
        builder.AddComponentParameter(5, "Typo", Typo.subtitle2);
        builder.AddComponentParameter(6, "ChildContent", TextContent("PBIX import"));
        builder.CloseComponent();
        builder.OpenComponent<MaturityBadge>(7);
        builder.AddComponentParameter(8, "Level", "Preview");
        builder.CloseComponent();
        builder.CloseElement();

        RenderHint(builder, 9, "Import a semantic model from a Power BI Desktop (.pbix) file. The model will be saved to the location specified below.");

        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "d-flex align-center gap-2 mb-1");
        RenderTextField(builder, 12, "PBIX File", PbixPathExample, _pbixPath, value => _pbixPath = value, "flex-1", _importing, required: true);
        if (NativeDialogs != null)
            RenderBrowseButton(builder, 13, Icons.Material.Filled.InsertDriveFile, BrowsePbixAsync);
        builder.CloseElement();

        builder.CloseElement();
    }

    private void RenderFabricTab(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "pa-2 pt-4");

        RenderHint(builder, 2, "Import a semantic model from a Power BI or Microsoft Fabric workspace using the REST API.");

        // Signed out, only the sign-in button is shown; everything in the else branch needs an
        // authenticated account.
        if (!AuthService.IsAuthenticated)
        {
            builder.OpenComponent<MudButton>(3);
            builder.AddComponentParameter(4, "Variant", Variant.Filled);
            builder.AddComponentParameter(5, "Color", Color.Primary);
            builder.AddComponentParameter(6, "StartIcon", Icons.Material.Filled.Login);
            builder.AddComponentParameter(7, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, SignInAsync));
            builder.AddComponentParameter(8, "Disabled", _fabricLoading || _importing);
            builder.AddComponentParameter(9, "ChildContent", TextContent("Sign In to Microsoft"));
            builder.CloseComponent();
        }
        else
        {
            builder.OpenElement(10, "div");
            builder.AddAttribute(11, "class", "d-flex align-center gap-2 mb-3");
            builder.OpenComponent<MudIcon>(12);
            builder.AddComponentParameter(13, "Icon", Icons.Material.Filled.AccountCircle);
            builder.AddComponentParameter(14, "Color", Color.Success);
            builder.AddComponentParameter(15, "Size", Size.Small);
            builder.CloseComponent();
            builder.OpenComponent<MudText>(16);
            builder.AddComponentParameter(17, "Typo", Typo.body2);
            builder.AddComponentParameter(18, "ChildContent", TextContent(AuthService.CurrentAccount?.Username));
            builder.CloseComponent();
            builder.OpenComponent<MudButton>(19);
            builder.AddComponentParameter(20, "Size", Size.Small);
            builder.AddComponentParameter(21, "Variant", Variant.Text);
            // Switch account reruns the same sign-in flow, which reloads workspaces after signing
            // in.
            builder.AddComponentParameter(22, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, SignInAsync));
            builder.AddComponentParameter(23, "Disabled", _fabricLoading || _importing);
            builder.AddComponentParameter(24, "ChildContent", TextContent("Switch account"));
            builder.CloseComponent();
            builder.CloseElement();

            // Load Workspaces appears only when no workspaces are loaded and nothing is loading,
            // for example after a failed load or when the account was already signed in when the
            // dialog opened.
            if (_fabricWorkspaces.Count == 0 && !_fabricLoading)
            {
                builder.OpenComponent<MudButton>(25);
                builder.AddComponentParameter(26, "Variant", Variant.Outlined);
                builder.AddComponentParameter(27, "Size", Size.Small);
                builder.AddComponentParameter(28, "StartIcon", Icons.Material.Filled.Refresh);
                builder.AddComponentParameter(29, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, LoadWorkspacesAsync));
                builder.AddComponentParameter(30, "Disabled", _importing);
                builder.AddComponentParameter(31, "ChildContent", TextContent("Load Workspaces"));
                builder.CloseComponent();
            }

            if (_fabricLoading)
                RenderProgressRow(builder, 32, "d-flex align-center gap-2 mb-2", _fabricLoadingMessage);

            if (_fabricError != null)
                RenderErrorAlert(builder, 33, _fabricError, "mb-3");

            if (_fabricWorkspaces.Count > 0)
            {
                builder.OpenComponent<MudSelect<FabricWorkspace>>(34);
                builder.AddComponentParameter(35, "Value", _selectedWorkspace);
                builder.AddComponentParameter(36, "ValueChanged", EventCallback.Factory.Create<FabricWorkspace>(this, OnWorkspaceSelected));
                builder.AddComponentParameter(37, "Label", "Workspace");
                builder.AddComponentParameter(38, "Class", "mb-3");
                builder.AddComponentParameter(39, "Disabled", _fabricLoading || _importing);
                // ToStringFunc gives the select a label for the chosen object: the workspace name,
                // or empty for null.
                builder.AddComponentParameter(40, "ToStringFunc", new Func<FabricWorkspace?, string>(w => w?.Name ?? ""));
                builder.AddComponentParameter(41, "ChildContent", (RenderFragment)(items =>
                {
                    foreach (var ws in _fabricWorkspaces)
                        RenderSelectItem(items, 0, ws, ws.Name);
                }));
                builder.CloseComponent();
            }

            if (_fabricModels.Count > 0)
            {
                builder.OpenComponent<MudSelect<FabricImportModel>>(42);
                builder.AddComponentParameter(43, "Value", _selectedModel);
                builder.AddComponentParameter(44, "ValueChanged", EventCallback.Factory.Create<FabricImportModel>(this, OnModelSelected));
                builder.AddComponentParameter(45, "Label", "Semantic Model");
                builder.AddComponentParameter(46, "Class", "mb-3");
                builder.AddComponentParameter(47, "Disabled", _fabricLoading || _importing);
                builder.AddComponentParameter(48, "ToStringFunc", new Func<FabricImportModel?, string>(m => m?.Name ?? ""));
                builder.AddComponentParameter(49, "ChildContent", (RenderFragment)(items =>
                {
                    foreach (var model in _fabricModels)
                    {
                        items.OpenComponent<MudSelectItem<FabricImportModel>>(0);
                        items.AddComponentParameter(1, "Value", model);
                        items.AddComponentParameter(2, "ChildContent", (RenderFragment)(item =>
                        {
                            item.AddContent(0, model.Name);
                            // The optional modified time is shown in local time with the culture's
                            // short date and time pattern ("g").
                            if (model.ModifiedDateTime.HasValue)
                            {
                                item.OpenComponent<MudText>(1);
                                item.AddComponentParameter(2, "Typo", Typo.caption);
                                item.AddComponentParameter(3, "Class", "ml-2");
                                item.AddComponentParameter(4, "Color", Color.Secondary);
                                item.AddComponentParameter(5, "ChildContent", TextContent(model.ModifiedDateTime.Value.LocalDateTime.ToString("g")));
                                item.CloseComponent();
                            }
                        }));
                        items.CloseComponent();
                    }
                }));
                builder.CloseComponent();
            }
        }

        builder.CloseElement();
    }

    private void RenderServerTab(RenderTreeBuilder builder, string description, string serverLabel, string serverPlaceholder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "pa-2 pt-4");

        RenderHint(builder, 2, description);

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "d-flex align-center gap-2 mb-1");
        // Not marked required, unlike the other path fields; instead the Connect button stays
        // disabled while the server text is blank.
        RenderTextField(builder, 5, serverLabel, serverPlaceholder, _xmlaServer, value => _xmlaServer = value, "flex-1", _xmlaConnecting || _importing, required: false);
        builder.OpenComponent<MudButton>(6);
        builder.AddComponentParameter(7, "Variant", Variant.Outlined);
        builder.AddComponentParameter(8, "Size", Size.Small);
        builder.AddComponentParameter(9, "Style", "height:40px;margin-top:4px;white-space:nowrap");
        builder.AddComponentParameter(10, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ConnectXmlaAsync));
        builder.AddComponentParameter(11, "Disabled", string.IsNullOrWhiteSpace(_xmlaServer) || _xmlaConnecting || _importing);
        builder.AddComponentParameter(12, "ChildContent", (RenderFragment)(content =>
        {
            if (_xmlaConnecting)
            {
                content.OpenComponent<MudProgressCircular>(0);
                content.AddComponentParameter(1, "Size", Size.Small);
                content.AddComponentParameter(2, "Indeterminate", true);
                content.AddComponentParameter(3, "Class", "mr-1");
                content.CloseComponent();
                content.AddMarkupContent(4, "<span>Connecting…</span>");
            }
            else
            {
                content.AddMarkupContent(5, "<span>Connect</span>");
            }
        }));
        builder.CloseComponent();
        builder.CloseElement();

        if (_xmlaError != null)
            RenderErrorAlert(builder, 13, _xmlaError, "mb-3");

        // The database select appears only after a connect returned at least one name.
        if (_xmlaDatabases.Count > 0)
        {
            builder.OpenComponent<MudSelect<string>>(14);
            builder.AddComponentParameter(15, "Label", "Database");
            builder.AddComponentParameter(16, "Class", "mb-3");
            builder.AddComponentParameter(17, "Disabled", _importing);
            builder.AddComponentParameter(18, "Value", _xmlaSelectedDb);
            builder.AddComponentParameter(19, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _xmlaSelectedDb = value));
            builder.AddComponentParameter(20, "ChildContent", (RenderFragment)(items =>
            {
                foreach (var db in _xmlaDatabases)
                    RenderSelectItem(items, 0, db, db);
            }));
            builder.CloseComponent();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Each helper wraps its output in a region, so its own sequence numbers can start at 0 without
    /// clashing with the caller's, and the caller's sequence number identifies the region as a
    /// whole.
    /// </summary>
    private static void RenderTabPanel(RenderTreeBuilder builder, int sequence, string text, RenderFragment content)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudTabPanel>(0);
        builder.AddComponentParameter(1, "Text", text);
        builder.AddComponentParameter(2, "ChildContent", content);
        builder.CloseComponent();
        builder.CloseRegion();
    }

    private static void RenderHint(RenderTreeBuilder builder, int sequence, string text)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudText>(0);
        builder.AddComponentParameter(1, "Typo", Typo.body2);
        builder.AddComponentParameter(2, "Class", "mb-3");
        builder.AddComponentParameter(3, "Color", Color.Secondary);
        builder.AddComponentParameter(4, "ChildContent", TextContent(text));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    private void RenderTextField(RenderTreeBuilder builder, int sequence, string label, string placeholder,
        string value, Action<string> setValue, string cssClass, bool disabled, bool required)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudTextField<string>>(0);
        builder.AddComponentParameter(1, "Label", label);
        builder.AddComponentParameter(2, "Placeholder", placeholder);
        // Required only adds MudBlazor's required marking; whether import is allowed is still
        // decided by CanImport.
        if (required)
            builder.AddComponentParameter(3, "Required", true);
        // Immediate makes ValueChanged fire while typing, so CanImport, the name placeholder and
        // the path preview update on each change.
        builder.AddComponentParameter(4, "Immediate", true);
        builder.AddComponentParameter(5, "Class", cssClass);
        builder.AddComponentParameter(6, "Disabled", disabled);
        builder.AddComponentParameter(7, "Value", value);
        // The callback targets this component, so every change re-renders the dialog.
        builder.AddComponentParameter(8, "ValueChanged", EventCallback.Factory.Create(this, setValue));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    private void RenderBrowseButton(RenderTreeBuilder builder, int sequence, string icon, Func<Task> onClick)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudButton>(0);
        builder.AddComponentParameter(1, "Variant", Variant.Outlined);
        builder.AddComponentParameter(2, "Size", Size.Small);
        builder.AddComponentParameter(3, "StartIcon", icon);
        builder.AddComponentParameter(4, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, onClick));
        builder.AddComponentParameter(5, "Style", "height:40px;margin-top:4px;");
        builder.AddComponentParameter(6, "Disabled", _importing);
        builder.AddComponentParameter(7, "ChildContent", TextContent("Browse…"));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    private static void RenderProgressRow(RenderTreeBuilder builder, int sequence, string cssClass, string message)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", cssClass);
        builder.OpenComponent<MudProgressCircular>(2);
        builder.AddComponentParameter(3, "Size", Size.Small);
        builder.AddComponentParameter(4, "Indeterminate", true);
        builder.CloseComponent();
        builder.OpenComponent<MudText>(5);
        builder.AddComponentParameter(6, "Typo", Typo.body2);
        builder.AddComponentParameter(7, "ChildContent", TextContent(message));
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseRegion();
    }

    private static void RenderErrorAlert(RenderTreeBuilder builder, int sequence, string message, string cssClass)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudAlert>(0);
        builder.AddComponentParameter(1, "Severity", Severity.Error);
        builder.AddComponentParameter(2, "Dense", true);
        builder.AddComponentParameter(3, "Class", cssClass);
        builder.AddComponentParameter(4, "ChildContent", TextContent(message));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Generic so one helper serves project Ids, formats, workspaces and database names; value is
    /// what the select binds to, text only its label.
    /// </summary>
    private static void RenderSelectItem<T>(RenderTreeBuilder builder, int sequence, T value, string? text)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudSelectItem<T>>(0);
        builder.AddComponentParameter(1, "Value", value);
        builder.AddComponentParameter(2, "ChildContent", TextContent(text));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// AddContent renders the string as text rather than markup, so exception messages shown
    /// through this are not parsed as HTML.
    /// </summary>
    private static RenderFragment TextContent(string? text) => builder => builder.AddContent(0, text);

    // ---------------------------------------------------------------
    // Browse
    // ---------------------------------------------------------------
    private async Task BrowsePbixAsync()
    {
        // A null or empty result means the picker was dismissed, and the current path is kept.
        var folder = await NativeDialogs.ShowFilePickerAsync("Select PBIX File", "*.pbix");
        if (!string.IsNullOrEmpty(folder))
        {
            _pbixPath = folder;
            StateHasChanged();
        }
    }

    /// <summary>
    /// Resets all connection state first so the old database list and selection disappear at once;
    /// the explicit StateHasChanged shows the spinner before the await, and the render after the
    /// handler completes shows the result.
    /// </summary>
    private async Task ConnectXmlaAsync()
    {
        _xmlaError = null;
        _xmlaDatabases.Clear();
        _xmlaSelectedDb = null;
        _xmlaConnecting = true;
        StateHasChanged();

        try
        {
            var dbs = await ImportService.ListXmlaDatabasesAsync(_xmlaServer);
            // An empty list is reported through the error alert even though the connection worked,
            // because there is nothing to select.
            _xmlaDatabases = dbs.ToList();

            if (_xmlaDatabases.Count == 0)
                _xmlaError = "Connected successfully but no databases were found.";
        }
        catch (Exception ex)
        {
            // The full exception goes to the debug log; the UI shows only its message.
            DebugLogService.LogError(nameof(ImportDialog), $"XMLA connection failed: {ex.Message}", ex.ToString());
            _xmlaError = ex.Message;
        }
        finally
        {
            _xmlaConnecting = false;
        }
    }

    /// <summary>
    /// Signs in, then loads workspaces right away, so switching accounts also discards earlier
    /// workspaces, models and selections. LoadWorkspacesAsync clears _fabricLoading in its own
    /// finally as well.
    /// </summary>
    private async Task SignInAsync()
    {
        _fabricError = null;
        _fabricLoading = true;
        _fabricLoadingMessage = "Signing in...";
        StateHasChanged();

        try
        {
            await AuthService.SignInAsync();
            // A sign-in failure skips this call and leaves previously loaded lists as they were.
            await LoadWorkspacesAsync();
        }
        catch (Exception ex)
        {
            DebugLogService.LogError(nameof(ImportDialog), $"Fabric sign-in failed: {ex.Message}", ex.ToString());
            _fabricError = ex.Message;
        }
        finally
        {
            _fabricLoading = false;
        }
    }

    /// <summary>
    /// Clears workspaces, models and both selections before loading, so results from an earlier
    /// load are not mixed in; on failure the lists stay empty and the Load Workspaces button
    /// returns.
    /// </summary>
    private async Task LoadWorkspacesAsync()
    {
        _fabricError = null;
        _fabricWorkspaces.Clear();
        _fabricModels.Clear();
        _selectedWorkspace = null;
        _selectedModel = null;
        _fabricLoading = true;
        _fabricLoadingMessage = "Loading workspaces...";
        StateHasChanged();

        try
        {
            var workspaces = await ImportService.ListFabricWorkspacesAsync();
            _fabricWorkspaces = workspaces.ToList();
        }
        catch (Exception ex)
        {
            DebugLogService.LogError(nameof(ImportDialog), $"Failed to load workspaces: {ex.Message}", ex.ToString());
            _fabricError = ex.Message;
        }
        finally
        {
            _fabricLoading = false;
        }
    }

    /// <summary>
    /// Models and the model selection are cleared before the null check, so an empty selection
    /// leaves no stale list; otherwise models for the chosen workspace Id are fetched.
    /// </summary>
    private async Task OnWorkspaceSelected(FabricWorkspace workspace)
    {
        _selectedWorkspace = workspace;
        _fabricModels.Clear();
        _selectedModel = null;

        if (workspace == null) return;

        _fabricError = null;
        _fabricLoading = true;
        _fabricLoadingMessage = "Loading semantic models...";
        StateHasChanged();

        try
        {
            var models = await ImportService.ListFabricModelsAsync(workspace.Id);
            _fabricModels = models.ToList();
        }
        catch (Exception ex)
        {
            DebugLogService.LogError(nameof(ImportDialog), $"Failed to load models: {ex.Message}", ex.ToString());
            _fabricError = ex.Message;
        }
        finally
        {
            _fabricLoading = false;
        }
    }

    private void OnModelSelected(FabricImportModel model)
    {
        _selectedModel = model;
    }

    private async Task BrowseAsync()
    {
        var folder = await NativeDialogs.ShowFolderPickerAsync("Select Base Directory");
        if (!string.IsNullOrEmpty(folder))
        {
            _savePath = folder;
            StateHasChanged();
        }
    }

    /// <summary>
    /// Name taken from the active source, e.g. C:\Reports\Sales Q1.pbix gives "Sales Q1"; an empty
    /// path or no Fabric model or database selection gives "".
    /// </summary>
    private string GetDefaultModelName()
    {
        return _activeTab switch
        {
            TabPbix => Path.GetFileNameWithoutExtension(_pbixPath),
            TabFabric => _selectedModel?.Name ?? "",
            TabXmla or TabSsas => _xmlaSelectedDb ?? "",
            _ => "",
        };
    }

    /// <summary>
    /// Trims the typed name and falls back to the source default if nothing remains, e.g. "  " on
    /// the Fabric tab gives the selected model's name.
    /// </summary>
    private string GetEffectiveModelName()
    {
        var name = _modelName?.Trim();
        return string.IsNullOrWhiteSpace(name) ? GetDefaultModelName() : name;
    }

    /// <summary>
    /// New-project target: the base directory combined with the project name, then passed to
    /// ModelLayout.PathFor with the model name and format. Only this branch falls back to "Model"
    /// for a missing name; the existing-project branch returns empty instead. Example: _savePath "
    /// D:\Work " and project "Sales" give the project folder D:\Work\Sales.
    /// </summary>
    private string GetComputedSavePath()
    {
        var safeName = GetEffectiveModelName();
        if (string.IsNullOrWhiteSpace(safeName)) safeName = "Model";
        var projectFolder = Path.Combine(_savePath.Trim(), _newProjectName.Trim());
        return AldaNo.Core.Helpers.ModelLayout.PathFor(projectFolder, safeName, _saveFormat);
    }

    /// <summary>
    /// Returns empty whenever a needed part is missing, which CanImport treats as not importable
    /// and the preview hides.
    /// </summary>
    private string GetEffectiveSavePath()
    {
        if (_selectedProjectOption == NewProjectOption)
        {
            if (!string.IsNullOrWhiteSpace(_savePath) && !string.IsNullOrWhiteSpace(_newProjectName))
                return GetComputedSavePath();
            return "";
        }

        // Looks the project up by its Id text; an unknown Id, a missing FolderPath or an empty
        // effective model name yields empty.
        var project = ProjectService.Projects.FirstOrDefault(p => p.Id.ToString() == _selectedProjectOption);
        var folderPath = project?.FolderPath;

        if (string.IsNullOrWhiteSpace(folderPath)) return "";

        var safeName = GetEffectiveModelName();
        if (string.IsNullOrWhiteSpace(safeName)) return "";

        return AldaNo.Core.Helpers.ModelLayout.PathFor(folderPath, safeName, _saveFormat);
    }

    /// <summary>
    /// Makes the chosen project the open one before the import writes anything. Returns false only
    /// when leaving the current project is declined, and ImportAsync then stops without showing an
    /// error.
    /// </summary>
    private async Task<bool> EnsureTargetProjectAsync()
    {
        if (_selectedProjectOption == NewProjectOption)
        {
            // New project: confirm leaving the current one, create the project under the base
            // directory and restore it; exceptions from these calls reach ImportAsync's catch and
            // become the error message.
            var confirmed = await ProjectLauncher.ConfirmLeaveCurrentProjectAsync();
            if (!confirmed) return false;

            var parentFolder = GetImportFolderPath();
            var bim = await ProjectService.CreateProjectAsync(_newProjectName.Trim(), parentFolder);
            await ProjectService.RestoreProjectAsync(bim);

            return true;
        }
        else
        {
            // Existing project: switch only when the Id parses and differs from the active one, so
            // choosing the already active project asks nothing. If loading returns null, nothing
            // is restored and the import still goes ahead.
            if (Guid.TryParse(_selectedProjectOption, out var projectId)
                && ProjectService.ActiveProject?.Id != projectId)
            {
                var confirmed = await ProjectLauncher.ConfirmLeaveCurrentProjectAsync();
                if (!confirmed) return false;

                var bim = await ProjectService.LoadProjectByIdAsync(projectId);
                if (bim != null)
                    await ProjectService.RestoreProjectAsync(bim);
            }
        }
        return true;
    }

    /// <summary>
    /// Any exception leaves the dialog open with its message shown, and the finally clears
    /// _importing on every path, including the early returns.
    /// </summary>
    private async Task ImportAsync()
    {
        _importError = null;
        _importing = true;

        // Each report updates the progress text and requests a render through InvokeAsync, which
        // runs it on the component's dispatcher; only the Fabric and XMLA imports receive this
        // reporter.
        var progress = new Progress<string>(msg =>
        {
            _importProgress = msg;
            InvokeAsync(StateHasChanged);
        });

        try
        {
            // Pre-flight duplicate check — refuse before any IO if a folder already
            // sits at the computed save path. Otherwise the import would overwrite
            // an unrelated model on disk.
            var parentFolder = GetImportFolderPath();
            var previewName = GetEffectiveModelName();
            // Skipped when no folder or name can be formed, which CanImport normally rules out
            // before the button is enabled. It runs before EnsureTargetProjectAsync, so a
            // collision stops before any project is created or switched.
            if (!string.IsNullOrWhiteSpace(parentFolder) && !string.IsNullOrWhiteSpace(previewName))
            {
                var existingPath = AldaNo.Core.Helpers.ModelLayout.ModelFolderFor(parentFolder, previewName);
                if (Directory.Exists(existingPath) || File.Exists(existingPath))
                {
                    _importError = $"A model already exists at {existingPath} — choose a different model name.";
                    _importing = false;
                    return;
                }
            }

            if (!await EnsureTargetProjectAsync())
            {
                _importing = false;
                return;
            }

            // For a new project the option still holds the sentinel after creation, so the target
            // is formed from the base directory and project name exactly as in the preview.
            var effectivePath = GetEffectiveSavePath();
            var modelName = GetEffectiveModelName();
            OpenModelState result;

            if (_activeTab == TabPbix)
            {
                result = await PbixImportService.ImportAsync(_pbixPath);
                // PBIX import inherently names things "Model"/parent dir; override with the user's choice.
                result.DisplayName = modelName;
                if (result.TomModel != null) result.TomModel.Name = modelName;
                await ModelService.SaveAsAsync(result, effectivePath!, _saveFormat);
                // Just-imported model = no unsaved work; suppress the prompt
                // when the user closes it moments later.
                ModelSessionService.MarkDirty(result.Id, false);
            }
            else if (_activeTab == TabFabric)
            {
                // The Fabric and XMLA services take the name and target and save the model
                // themselves, unlike the PBIX branch, which saves through ModelService. The ! on
                // the selections relies on CanImport: the button is enabled only once a model,
                // chosen from a list loaded for a workspace, or a database is selected.
                result = await ImportService.ImportFromFabricAsync(
                    _selectedWorkspace!.Id,
                    _selectedModel!.Id,
                    modelName,
                    effectivePath!, _saveFormat, progress);
            }
            else // TabXmla or TabSsas
            {
                result = await ImportService.ImportFromXmlaAsync(
                    _xmlaServer,
                    _xmlaSelectedDb!,
                    effectivePath!, _saveFormat, progress, modelName);
            }

            // Records the saved model in the manifest of whichever project is active after
            // EnsureTargetProjectAsync.
            await ProjectService.AddModelToManifestAsync(ProjectService.ActiveProject?.FolderPath, effectivePath!);

            FeatureTracker.TrackFeature("model-import");
            // Closing with Ok hands the OpenModelState back to whoever awaits the dialog's result.
            MudDialog?.Close(DialogResult.Ok(result));
        }
        catch (Exception ex)
        {
            DebugLogService.LogError(nameof(ImportDialog), $"Import failed: {ex.Message}", ex.ToString());
            _importError = ex.Message;
        }
        finally
        {
            _importing = false;
        }
    }

    /// <summary>
    /// Parent folder for the model. For a new project it is the folder about to be created (base
    /// directory plus name), null until both are filled in; for an existing project it is its
    /// FolderPath, or null if the Id is not found. Used by the duplicate check and as the parent
    /// passed to CreateProjectAsync.
    /// </summary>
    private string? GetImportFolderPath()
    {
        if (_selectedProjectOption == NewProjectOption)
        {
            if (!string.IsNullOrWhiteSpace(_savePath) && !string.IsNullOrWhiteSpace(_newProjectName))
                return Path.Combine(_savePath.Trim(), _newProjectName.Trim());
            return null;
        }
        else
        {
            var project = ProjectService.Projects.FirstOrDefault(p => p.Id.ToString() == _selectedProjectOption);
            return project?.FolderPath;
        }
    }

    /// <summary>
    /// Closes the dialog without a result; the Cancel button is disabled during an import.
    /// </summary>
    private void Cancel() => MudDialog?.Cancel();
}
