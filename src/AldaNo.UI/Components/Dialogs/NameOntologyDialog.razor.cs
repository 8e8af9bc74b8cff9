using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using AldaNo.Core.Models.Ontology;

namespace AldaNo.UI.Components.Dialogs;

/// <summary>
/// Names a new ontology and pins its <b>kind</b>. Creation is kind-aware and the kind is fixed at
/// this step: a <see cref="OntologyKind.Semantic"/> ontology is portable JSON-LD authored locally in
/// the project (<c>ontologies/{slug}.jsonld</c>), while a <see cref="OntologyKind.Fabric"/>
/// ontology is a native Microsoft Fabric ontology item, published to the workspace as an item
/// definition (<c>ontologies/{slug}.fabricont.json</c>) — it never authors a JSON-LD file.
///
/// <para><b>Affordance.</b> the radio group is a <i>creation choice</i>, never an editable
/// property — set it when you name it; after the ontology exists its kind is fixed like its id.
/// Collision check on the name's <see cref="OntologyIds.Slug"/> stays
/// kind-agnostic: one ontology per name regardless of kind.</para>
/// </summary>
public class NameOntologyDialog : ComponentBase
{
    private const string Styles =
        "<style>\r\n    .ontology-name-form {\r\n        min-width: 380px;\r\n        padding: 4px 0;\r\n    }\r\n\r\n    .ontology-kind-picker {\r\n        margin-bottom: 8px;\r\n    }\r\n</style>";

    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = null!;

    [Parameter] public string InitialValue { get; set; } = "";
    [Parameter] public string OkText { get; set; } = "Create";
    [Parameter] public IReadOnlyCollection<string> ExistingSlugs { get; set; } = Array.Empty<string>();

    /// <summary>
    /// Slug this dialog is allowed to "match" without treating it as a collision. Used when renaming
    /// an existing ontology — retyping the same name (or any case/spacing variant that resolves to
    /// the same slug) isn't a collision with itself. Leave null for the create flow, where every
    /// match counts.
    /// </summary>
    [Parameter] public string? AllowedSlug { get; set; }

    /// <summary>
    /// When <c>true</c>, shows the <see cref="OntologyKind"/> radio group and returns a
    /// <see cref="NameOntologyResult"/>; when false, only the trimmed name is returned.
    /// </summary>
    [Parameter] public bool ShowKindPicker { get; set; }

    /// <summary>
    /// Initial kind; fixed at this step and never offered for later editing.
    /// </summary>
    [Parameter] public OntologyKind InitialKind { get; set; } = OntologyKind.Semantic;

    /// <summary>
    /// The name the user entered plus the kind chosen for it, returned from the dialog's Ok
    /// result when the kind picker is shown.
    /// </summary>
    public sealed record NameOntologyResult(string Name, OntologyKind Kind);

    private string _name = "";
    // Initialized in OnInitialized (which runs after the [Parameter]s are set), not as a
    // property initializer — a property initializer can't read an instance [Parameter] because
    // initializers run before the component's parameters are assigned.
    private OntologyKind _kind = OntologyKind.Semantic;

    /// <summary>The portable JSON-LD file extension (<c>.jsonld</c>) or the Fabric ontology item
    /// extension (<c>.fabricont.json</c>) the chosen kind maps to; shown in the live
    /// "Saved as ontologies/&lt;name&gt;&lt;ext&gt;" helper, re-evaluated when the radio switches.</summary>
    private string Extension => _kind == OntologyKind.Fabric ? ".fabricont.json" : ".jsonld";

    private bool HasCollision
    {
        get
        {
            // Blank input is not flagged as a collision, so no error shows on an empty field. The
            // Ok button handles blank separately through its own disabled check.
            if (string.IsNullOrWhiteSpace(_name)) return false;
            var slug = OntologyIds.Slug(_name);
            // Same slug as the source being renamed isn't a collision with itself.
            if (AllowedSlug is not null && string.Equals(slug, AllowedSlug, StringComparison.Ordinal))
                return false;
            // Any case or spacing variant that reduces to the same slug counts as a clash, so one
            // name per ontology holds regardless of kind.
            return ExistingSlugs.Contains(slug);
        }
    }

    /// <summary>
    /// This runs once per component instance, so parameter values passed again on a later render
    /// don't reset what the user has typed or picked.
    /// </summary>
    protected override void OnInitialized()
    {
        _name = InitialValue;
        _kind = InitialKind;
    }

    /// <summary>
    /// Sequence numbers are hard-coded literals and must stay fixed and unique per frame so the
    /// diff stays stable. Content uses 2–32, actions use 34–46, and the trailing markup uses 47–48.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudDialog>(0);
        builder.AddAttribute(1, "DialogContent", (RenderFragment)BuildDialogContent);
        builder.AddAttribute(33, "DialogActions", (RenderFragment)BuildDialogActions);
        builder.CloseComponent();
        builder.AddMarkupContent(47, "\r\n\r\n");
        // Emitted outside MudDialog, so the classes apply wherever the dialog renders.
        builder.AddMarkupContent(48, Styles);
    }

    private void BuildDialogContent(RenderTreeBuilder builder)
    {
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "ontology-name-form");

        if (ShowKindPicker)
        {
            builder.OpenComponent<MudRadioGroup<OntologyKind>>(4);
            builder.AddComponentParameter(5, "Class", "ontology-kind-picker");
            builder.AddComponentParameter(6, "Value", _kind);
            builder.AddComponentParameter(7, "ValueChanged",
                EventCallback.Factory.Create<OntologyKind>(this, value => _kind = value));
            builder.AddAttribute(8, "ChildContent", (RenderFragment)(options =>
            {
                AddKindOption(options, 9, OntologyKind.Semantic,
                    "Semantic Model — portable JSON-LD over your models (MCP, docs)");
                options.AddMarkupContent(15, " ");
                AddKindOption(options, 16, OntologyKind.Fabric,
                    "Fabric IQ — a native Fabric ontology item, published to a workspace");
            }));
            builder.CloseComponent();
        }

        // The null guard covers an InitialValue passed as null, since _name is copied from it
        // unchecked.
        var slugFile = OntologyIds.Slug(_name ?? "") + Extension;
        builder.OpenComponent<MudTextField<string>>(22);
        builder.AddComponentParameter(23, "Label", "Ontology Name");
        builder.AddComponentParameter(24, "Variant", Variant.Outlined);
        builder.AddComponentParameter(25, "Margin", Margin.Dense);
        builder.AddComponentParameter(26, "AutoFocus", true);
        // Immediate pushes every keystroke through ValueChanged, so the collision error and the Ok
        // button's state update while typing rather than on blur.
        builder.AddComponentParameter(27, "Immediate", true);
        builder.AddComponentParameter(28, "Error", HasCollision);
        builder.AddComponentParameter(29, "ErrorText",
            "An ontology file named \"" + slugFile + "\" already exists. Choose a different name.");
        // The helper shows the literal "<name>" placeholder, while the error text above shows the
        // actual slug file. Both follow the current kind's extension.
        builder.AddComponentParameter(30, "HelperText",
            "Saved as ontologies/<name>" + Extension + " in the project — one file per ontology.");
        builder.AddComponentParameter(31, "Value", _name);
        builder.AddComponentParameter(32, "ValueChanged",
            EventCallback.Factory.Create<string>(this, value => _name = value));
        builder.CloseComponent();

        builder.CloseElement();
    }

    /// <summary>
    /// Each option consumes sequence numbers sequence through sequence+5. The Semantic option
    /// therefore takes 9–14 and the Fabric option takes 16–21, which leaves 22 free for the text
    /// field. Changing the number of attributes here means re-spacing the callers' start values so
    /// no two frames share a sequence number.
    /// </summary>
    private static void AddKindOption(RenderTreeBuilder builder, int sequence, OntologyKind kind, string label)
    {
        builder.OpenComponent<MudRadio<OntologyKind>>(sequence);
        builder.AddComponentParameter(sequence + 1, "Value", kind);
        builder.AddComponentParameter(sequence + 2, "Color", Color.Primary);
        builder.AddComponentParameter(sequence + 3, "Dense", true);
        builder.AddAttribute(sequence + 4, "ChildContent", (RenderFragment)(content =>
            content.AddMarkupContent(sequence + 5, label)));
        builder.CloseComponent();
    }

    private void BuildDialogActions(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudButton>(34);
        builder.AddComponentParameter(35, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
        builder.AddComponentParameter(36, "Variant", Variant.Outlined);
        builder.AddAttribute(37, "ChildContent", (RenderFragment)(content => content.AddContent(38, "Cancel")));
        builder.CloseComponent();

        builder.AddMarkupContent(39, " ");

        builder.OpenComponent<MudButton>(40);
        builder.AddComponentParameter(41, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Confirm));
        builder.AddComponentParameter(42, "Color", Color.Primary);
        builder.AddComponentParameter(43, "Variant", Variant.Filled);
        builder.AddComponentParameter(44, "Disabled", string.IsNullOrWhiteSpace(_name) || HasCollision);
        builder.AddAttribute(45, "ChildContent", (RenderFragment)(content => content.AddContent(46, OkText)));
        builder.CloseComponent();
    }

    private void Cancel() => MudDialog.Cancel();

    /// <summary>
    /// This repeats the Ok button's disabled condition, so an empty or colliding name never closes
    /// the dialog even if Confirm runs while the button is enabled.
    /// </summary>
    private void Confirm()
    {
        if (string.IsNullOrWhiteSpace(_name) || HasCollision) return;
        var trimmed = _name.Trim();
        // The Ok payload's type depends on ShowKindPicker. Callers get a NameOntologyResult when
        // it is true and a bare trimmed string otherwise, and must cast accordingly.
        MudDialog.Close(ShowKindPicker
            ? DialogResult.Ok(new NameOntologyResult(trimmed, _kind))
            : DialogResult.Ok(trimmed));
    }
}
