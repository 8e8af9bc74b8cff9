/*
 * Holds two settings shapes: SavedDaxQueryTab records one DAX query editor tab, and AppSettings
 * gathers appearance, editor, source-control, licensing, layout, diagnostics and AI options, with
 * DaxQueryTabs holding a list of such tabs. Every default comes from a property initializer, so an
 * object built with new, or by a loader that uses the parameterless constructor, starts from these
 * values. MigrateRetiredAiProviders is the only behaviour, and it changes provider fields only
 * when a caller invokes it.
 */
using System.Collections.Generic;

namespace AldaNo.Core.Models;

public class SavedDaxQueryTab
{
    /// <summary>
    /// Each new tab gets a fresh GUID in "N" form (32 hex digits, no hyphens), so two tabs created
    /// in a row never share an Id.
    /// </summary>
    public string Id { get; set; } = System.Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "Query 1";
    /// <summary>
    /// The default text is the EVALUATE keyword followed by a newline and a tab.
    /// </summary>
    public string QueryText { get; set; } = "EVALUATE\n\t";
    /// <summary>
    /// These stay null until a caller sets them. ModelIsTmdl stays false.
    /// </summary>
    public string? ModelPath { get; set; }
    public string? ModelName { get; set; }
    public bool ModelIsTmdl { get; set; }
    public string? TargetLabel { get; set; }
    public DaxTargetKind? TargetKind { get; set; }

}

public class AppSettings
{
    // ── Appearance ──
    public string Theme { get; set; } = "Dark";
    /// <summary>
    /// These are plain strings, not enums, so the property accepts any text; the listed choices are
    /// not enforced here.
    /// </summary>
    public string UIDensity { get; set; } = "Standard"; // Compact, Standard, Comfortable
    public string AccentColor { get; set; } = "Blue"; // Blue, Purple, Green, Amber, Red, Teal
    public int FontSize { get; set; } = 14;
    public string FontFamily { get; set; } = "Default"; // Default, Segoe UI, Arial, Verdana, Comic Sans MS, Aptos

    // ── Editor ──
    public ModelFormat DefaultSaveFormat { get; set; } = ModelFormat.Tmdl;
    public int PreviewRowLimit { get; set; } = 50;
    /// <summary>
    /// No range check is made here, and this value is kept even when AutoSaveEnabled is false.
    /// </summary>
    public int AutoSaveIntervalSeconds { get; set; } = 30;
    public bool AutoSaveEnabled { get; set; } = true;
    public bool ShowLineNumbers { get; set; } = true;
    public bool WordWrap { get; set; }
    public bool FormatOnSave { get; set; } = true;
    public bool AutoDeployOnOpen { get; set; } = true;

    // ── Source control ──
    public string GitUserName { get; set; } = "";
    public string GitUserEmail { get; set; } = "";
    public bool GitAutoFetch { get; set; } = true;
    public int GitFetchIntervalMinutes { get; set; } = 10;
    public string? SshKeyPath { get; set; }

    // ── PAT Token / Licensing ──
    public string? AppToken { get; set; }
    /// <summary>
    /// Null when no expiry has been stored.
    /// </summary>
    public DateTime? AppTokenExpiry { get; set; }
    public bool AppIsBeta { get; set; }
    public string? AppSecretFingerprint { get; set; }
    public bool AppBlocked { get; set; }
    public string? AppBlockedMessage { get; set; }
    /// <summary>
    /// The property shares its name with its type, which C# allows.
    /// </summary>
    public CachedLicenseValidation? CachedLicenseValidation { get; set; }
    public bool HasCompletedFirstLaunch { get; set; }

    // ── DaxAutoComplete ──
    public bool DaxAutoComplete { get; set; } = true;

    // ── Model Development ──
    public bool DaxValidateOnSave { get; set; } = true;
    public string DaxFormatterStyle { get; set; } = "Long"; // Long, Short
    public string DefaultModelCulture { get; set; } = "en-US";
    public string DefaultColumnSummarizeBy { get; set; } = "Do not summarize";
    public string DefaultCalculatedColumnSummarizeBy { get; set; } = "Do not summarize";
    public string DefaultDateFormatString { get; set; } = "Short Date";
    /// <summary>
    /// There are two parallel pairs of custom-format lists: the entry lists carry a Name with each
    /// Format, while the string lists hold bare format strings.
    /// </summary>
    public List<FormatLibraryEntry> CustomNumberFormatEntries { get; set; } = [];
    public List<FormatLibraryEntry> CustomDateFormatEntries { get; set; } = [];
    public List<string> CustomNumberFormats { get; set; } = [];
    public List<string> CustomDateFormats { get; set; } = [];
    /// <summary>
    /// Obsolete is set without the error flag, so code can still read and write this property.
    /// </summary>
    [System.Obsolete("Use Environment Profiles stored in model annotations (SME_Environments) instead.")]
    public List<ProcessWorkspaceConfig> ProcessWorkspaces { get; set; } = [];
    /// <summary>
    /// Stored as a fraction, not a whole percent. For example, 0.35 of an 800-pixel area gives 280.
    /// </summary>
    public double BottomPanelHeightPercent { get; set; } = 0.35; // 35% of explorer main area height for bottom tabs
    public List<string> DaxQueryHistory { get; set; } = [];
    public List<SavedDaxQueryTab> DaxQueryTabs { get; set; } = [];
    public string? ActiveDaxQueryTabId { get; set; }
    public int DaxQueryEditorHeight { get; set; } = 260;
    public int DaxAssistantWidth { get; set; } = 340;
    public bool DaxAssistantOpen { get; set; }

    /// <summary>
    /// Initialized with new(), so it is never null on a freshly constructed object.
    /// </summary>
    public ModelHealthSettings ModelHealth { get; set; } = new();
    [System.Obsolete("Use Environment Profiles stored in model annotations (SME_Environments) instead.")]
    public System.Guid? DefaultProcessWorkspaceId { get; set; }
    [System.Obsolete("Use Environment Profiles stored in model annotations (SME_Environments) instead.")]
    public System.Guid? DefaultPublishTargetId { get; set; }
    [System.Obsolete("Use Environment Profiles stored in model annotations (SME_Environments) instead.")]
    public List<PublishTargetConfig> PublishTargets { get; set; } = [];

    // ── Recent ──
    public List<string> RecentPaths { get; set; } = [];
    /// <summary>
    /// No initializer, so this starts at the enum's zero value.
    /// </summary>
    public ActivityType LastActivity { get; set; }

    // ── Window ──
    public int WindowWidth { get; set; } = 1400;
    public int WindowHeight { get; set; } = 900;
    public int SidebarWidth { get; set; } = 280;
    public int ProjectsPaneWidth { get; set; } = 240;
    public bool ProjectsPaneVisible { get; set; } = true;
    public bool GitBranchesPaneVisible { get; set; } = true;
    /// <summary>
    /// This fixed height is kept alongside BottomPanelHeightPercent; both have their own defaults.
    /// </summary>
    public int BottomPanelHeight { get; set; } = 200;
    public bool BottomPanelVisible { get; set; } = true;
    public bool PropertiesPanelVisible { get; set; } = true;
    public double PropertiesPanelWidth { get; set; } = 400;
    public int MeasuresSectionHeight { get; set; } = 164;
    /// <summary>
    /// Each key maps to a set of strings, so adding the same string twice under one key stores it
    /// once. The default comparers are case-sensitive.
    /// </summary>
    public Dictionary<string, HashSet<string>> TreeExpansionState { get; set; } = [];
    public ExplorerViewMode ExplorerViewMode { get; set; } = ExplorerViewMode.Diagram;
    public int OntologyTreeWidth { get; set; } = 280;

    // ── Diagnostics ──
    public bool DebugLoggingEnabled { get; set; } = true;
    public bool DetailedLoggingEnabled { get; set; } = true;
    /// <summary>
    /// Telemetry and its consent prompt both start false, unlike the logging flags above, which
    /// start true.
    /// </summary>
    public bool TelemetryEnabled { get; set; }
    public bool TelemetryConsentPrompted { get; set; }

    // ── AI ──
    public bool AiActivityLoggingEnabled { get; set; } = true;

    /// <summary>
    /// Per-deployment model-shape overrides, each mapped to a <c>ModelCompatibility</c> value name.
    /// </summary>
    public Dictionary<string, string> ModelCompatibilityModes { get; set; } = [];

    // ── Trial (set from license response / defaults) ──
    public TrialInfo Trial { get; set; } = new();

    // ── AI Provider & Credentials ──
    //
    // Settings saved with the retired Hosted provider are moved to Anthropic by
    // MigrateRetiredAiProviders.
    public AiProvider AiProvider { get; set; } = AiProvider.Anthropic;

    /// <summary>
    /// Text fields in this group default to empty strings rather than null, except AiOpenAiBaseUrl,
    /// which starts at the public OpenAI v1 endpoint.
    /// </summary>
    public string AiModelOverride { get; set; } = "";
    public string AiFoundryResourceName { get; set; } = "";
    public string AiOpenAiBaseUrl { get; set; } = "https://api.openai.com/v1";
    public string AiOpenAiModel { get; set; } = "";
    public string AzureOpenAiEndpoint { get; set; } = "";   // e.g. https://{resource}.openai.azure.com
    public string AzureOpenAiDeployment { get; set; } = "";
    public string AzureFoundryInferenceEndpoint { get; set; } = "";   // e.g. https://{resource}.services.ai.azure.com
    public string AzureFoundryInferenceModel { get; set; } = "";
    /// <summary>
    /// This one is nullable, so null is a valid stored value, and the migration below leaves it
    /// untouched.
    /// </summary>
    public AiProvider? AiDaxProvider { get; set; } // kept for back-compat; use AiProvider
    public string AiDaxModel { get; set; } = "";

    // ── Migrations ──
    /// <summary>
    /// Settings saved by a build that had the Hosted provider, or with no provider set, move to
    /// Anthropic.
    /// </summary>
    public void MigrateRetiredAiProviders()
    {
        // default is the enum's zero member. If AiProvider holds it, it becomes Anthropic; any
        // other value, including one already set to Anthropic, is kept.
        if (AiProvider == default) AiProvider = AiProvider.Anthropic;
        // Only AiDaxProvider is checked against Hosted here. A null value compares unequal to
        // Hosted, so it stays null.
        if (AiDaxProvider == AiProvider.Hosted) AiDaxProvider = AiProvider.Anthropic;
    }
}
