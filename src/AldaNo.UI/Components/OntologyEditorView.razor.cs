/*
 * Hosts two kinds of ontology in one view. The file list is resolved from the project, merged and
 * sorted by label. Opening a Fabric file loads it into _fabric; any other file is handed to
 * OntologySession. When ActiveChanged fires, OnActiveChanged clears the Fabric state so the
 * session's document shows. Doc and IsOpen derive from _fabric and _picking: a loaded Fabric
 * ontology hides the semantic document, and _picking shows the list instead of either. Edits
 * change the loaded objects in place and set _dirty through Changed; SaveAsync writes whichever
 * ontology is loaded. Failures in open, create, import, scan, export and publish are logged and
 * shown as notifications.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using MudBlazor;
using AldaNo.Core.Helpers;
using AldaNo.Core.Models.FabricOntology;
using AldaNo.Core.Models.Ontology;
using AldaNo.Core.Services;
using AldaNo.Core.Services.Interfaces;
using AldaNo.UI.Components.Dialogs;
using AldaNo.UI.Services;

namespace AldaNo.UI.Components;

/// <summary>
/// The Ontology activity: the project's ontologies, and the one open. A semantic-model ontology
/// (JSON-LD) is the one <see cref="OntologySessionService"/> holds: its entities, their bindings to
/// model tables and the relationships between them, scanned from the project's models and
/// exported to or imported from a workbook. A Fabric ontology is edited as entity types, their
/// lakehouse bindings and relationship types, and published to a Fabric workspace.
/// </summary>
public partial class OntologyEditorView : ComponentBase, IDisposable
{
    private static readonly string[] FabricValueTypes = ["String", "Boolean", "DateTime", "Object", "BigInt", "Double"];

    [Inject] private OntologySessionService OntologySession { get; set; } = null!;
    [Inject] private IOntologyService OntologyService { get; set; } = null!;
    [Inject] private FabricOntologyFileService FabricFiles { get; set; } = null!;
    [Inject] private FabricOntologyPublisher FabricPublisher { get; set; } = null!;
    [Inject] private IFabricOntologyService FabricOntologies { get; set; } = null!;
    [Inject] private IDeploymentService DeploymentService { get; set; } = null!;
    [Inject] private OntologyXlsxService OntologyXlsx { get; set; } = null!;
    [Inject] private ProjectService ProjectService { get; set; } = null!;
    [Inject] private ProjectManifestBuilder ManifestBuilder { get; set; } = null!;
    [Inject] private ProjectSchemaCache SchemaCache { get; set; } = null!;
    [Inject] private ModelSessionService SessionService { get; set; } = null!;
    [Inject] private UIStateService UIState { get; set; } = null!;
    [Inject] private IGitService GitService { get; set; } = null!;
    [Inject] private INativeDialogService NativeDialogs { get; set; } = null!;
    [Inject] private IDialogService DialogService { get; set; } = null!;
    [Inject] private NotificationService Notifications { get; set; } = null!;
    [Inject] private DebugLogService DebugLogService { get; set; } = null!;
    [Inject] private IJSRuntime JSRuntime { get; set; } = null!;

    /// <summary>
    /// Null when no ontology root resolves; creating, importing and scanning then return at once.
    /// </summary>
    private string? _folder;
    private IReadOnlyList<OntologyInfo> _files = [];
    /// <summary>
    /// True shows the file list even while an ontology is loaded, and Doc is then null.
    /// </summary>
    private bool _picking;
    private bool _dirty;
    private bool _busy;

    private string? _fabricPath;
    private FabricOntology? _fabric;

    private OntologyEntity? _selected;
    private DiscoveryResult? _suggestions;

    /// <summary>
    /// Null while a Fabric ontology is loaded or the list is showing, whatever the session holds.
    /// </summary>
    private OntologyDocument? Doc => _fabric == null && !_picking ? OntologySession.ActiveDocument : null;
    private bool IsOpen => Doc != null || (_fabric != null && !_picking);

    protected override void OnInitialized()
    {
        OntologySession.ActiveChanged += OnActiveChanged;
        LoadList();
    }

    private void OnActiveChanged()
    {
        // Another view opened or re-read the semantic ontology: show it, with no edits pending.
        _picking = false;
        _fabric = null;
        _fabricPath = null;
        _dirty = false;
        _selected = null;
        _suggestions = null;
        InvokeAsync(StateHasChanged);
    }

    private void LoadList()
    {
        _folder = OntologyRootResolver.Resolve(ProjectService, SessionService, UIState, GitService);
        // Semantic and Fabric files share one list, ordered by label without regard to case.
        _files = _folder == null
            ? []
            : OntologyService.List(_folder).Concat(FabricFiles.List(_folder)).OrderBy(o => o.Label, StringComparer.OrdinalIgnoreCase).ToList();
    }

    private void ShowList()
    {
        _picking = true;
        LoadList();
    }

    private async Task OpenAsync(string filePath)
    {
        // A dirty ontology needs confirmation; anything but an explicit yes, including a closed
        // box, keeps it.
        if (_dirty && await DialogService.ShowMessageBoxAsync("Unsaved Changes", "Discard the unsaved edits of the ontology you had open?",
                yesText: "Discard", cancelText: "Cancel") != true) return;
        try
        {
            // Selection, suggestions and the dirty flag are reset before loading, so they stay
            // reset even when the load throws.
            _selected = null;
            _suggestions = null;
            _dirty = false;
            if (OntologyKinds.IsFabricFile(filePath))
            {
                // A null load becomes an exception, which the catch below reports.
                _fabric = FabricFiles.Load(filePath) ?? throw new InvalidDataException($"'{Path.GetFileName(filePath)}' could not be read.");
                _fabricPath = filePath;
                _picking = false;
            }
            else
            {
                // Unlike the Fabric branch, this branch does not clear _fabric or _picking; Doc
                // stays null until they are cleared.
                await OntologySession.OpenAsync(filePath);
            }
        }
        catch (Exception ex)
        {
            DebugLogService.LogError("Ontology", $"Open ontology failed: {ex.Message}", ex.ToString());
            Notifications.Add($"Could not open the ontology: {ex.Message}", Severity.Error);
        }
    }

    private async Task NewOntologyAsync()
    {
        if (_folder == null) return;
        var dialog = await DialogService.ShowAsync<NameOntologyDialog>("New Ontology", new DialogParameters<NameOntologyDialog>
        {
            { x => x.ShowKindPicker, true },
            { x => x.ExistingSlugs, _files.Select(f => OntologyKinds.StemOf(f.FilePath)).ToList() },
        }, new DialogOptions { MaxWidth = MaxWidth.Small, FullWidth = true });
        var result = await dialog.Result;
        if (result == null || result.Canceled || result.Data is not NameOntologyDialog.NameOntologyResult named) return;
        try
        {
            // Creates a file of the chosen kind; both kinds return the new file's path.
            var path = named.Kind == OntologyKind.Fabric
                ? (await FabricFiles.CreateAsync(_folder, named.Name)).FilePath
                : (await OntologyService.CreateAsync(_folder, named.Name)).filePath;
            // The file joins the project manifest before the list is re-read and the file opened.
            await AddToManifestAsync(path);
            LoadList();
            await OpenAsync(path);
        }
        catch (Exception ex)
        {
            DebugLogService.LogError("Ontology", $"Create ontology failed: {ex.Message}", ex.ToString());
            Notifications.Add($"Could not create the ontology: {ex.Message}", Severity.Error);
        }
    }

    /// <summary>Links a Fabric ontology item to a local file: a file already pointing at it is refreshed.</summary>
    private async Task ImportFromFabricAsync()
    {
        if (_folder == null) return;
        var dialog = await DialogService.ShowAsync<PickFabricOntologyDialog>("Import Fabric Ontology",
            new DialogOptions { MaxWidth = MaxWidth.Small, FullWidth = true });
        var result = await dialog.Result;
        if (result == null || result.Canceled || result.Data is not PickFabricOntologyDialog.Choice choice) return;
        _busy = true;
        try
        {
            var remote = await FabricOntologies.GetDefinitionAsync(choice.WorkspaceId, choice.Item.Id);
            // A blank remote display name falls back to the name shown in the picker.
            if (string.IsNullOrWhiteSpace(remote.DisplayName)) remote.DisplayName = choice.Item.DisplayName;
            // A local file already linked to this item is refreshed in place instead of a second
            // file being imported.
            var path = FabricFiles.FindByPublishedItem(_folder, choice.Item.Id);
            if (path != null)
                await FabricFiles.RefreshAsync(path, remote, choice.WorkspaceId, choice.Item.Id);
            else
                path = (await FabricFiles.ImportAsync(_folder, remote, choice.WorkspaceId, choice.Item.Id)).FilePath;
            await AddToManifestAsync(path);
            LoadList();
            await OpenAsync(path);
            Notifications.Add($"Imported '{remote.DisplayName}' from Fabric.", Severity.Success);
        }
        catch (Exception ex)
        {
            DebugLogService.LogError("Ontology", $"Import from Fabric failed: {ex.Message}", ex.ToString());
            Notifications.Add($"Import from Fabric failed: {ex.Message}", Severity.Error);
        }
        finally { _busy = false; }
    }

    private async Task AddToManifestAsync(string path)
    {
        // Without an active project folder, the manifest is left alone.
        if (ProjectService.ActiveProject?.FolderPath is { } projectFolder)
            await ProjectService.AddOntologyToManifestAsync(projectFolder, path);
    }

    private async Task SaveAsync()
    {
        try
        {
            // Fabric takes precedence. With neither ontology loaded, the method returns without
            // clearing the dirty flag or notifying.
            if (_fabric != null && _fabricPath != null) await FabricFiles.SaveAsync(_fabric, _fabricPath);
            else if (Doc != null && OntologySession.ActiveFilePath != null) await OntologyService.SaveAsync(Doc, OntologySession.ActiveFilePath);
            else return;
            _dirty = false;
            Notifications.Add("Ontology saved.", Severity.Success);
        }
        catch (Exception ex)
        {
            Notifications.Add($"Save failed: {ex.Message}", Severity.Error);
        }
    }

    private void Changed() => _dirty = true;

    // ── Semantic ontology: entities, bindings, relationships ──

    /// <summary>Entities in hierarchy order, each with its depth under its broader concept.</summary>
    private IEnumerable<(OntologyEntity Entity, int Depth)> EntityTree(OntologyDocument doc, string? parentId = null, int depth = 0)
    {
        // The walk starts with parentId null and depth 0 and goes depth-first, so each entity
        // precedes its narrower ones.
        foreach (var entity in OntologyEdits.ChildrenOf(doc, parentId))
        {
            yield return (entity, depth);
            // A cycle of broader links would never end; the depth cap stops it.
            if (depth < 16)
                foreach (var child in EntityTree(doc, entity.Id, depth + 1))
                    yield return child;
        }
    }

    /// <summary>Entities whose broader concept is missing from the document, which the tree would not reach.</summary>
    private static IEnumerable<OntologyEntity> Orphans(OntologyDocument doc) =>
        doc.Entities.Where(e => e.Broader != null && doc.Entities.All(p => p.Id != e.Broader));

    /// <summary>
    /// Falls back to the raw id when no entity matches, and to "" when the id is null.
    /// </summary>
    private string LabelOf(string? id) => Doc?.Entities.FirstOrDefault(e => e.Id == id)?.Label ?? id ?? "";

    private void AddEntity(OntologyDocument doc)
    {
        var entity = new OntologyEntity { Label = "New entity" };
        // The id is derived from the placeholder label.
        entity.Id = OntologyIds.NewEntityId(entity.Label);
        doc.Entities.Add(entity);
        _selected = entity;
        Changed();
    }

    private void DeleteEntity(OntologyDocument doc, OntologyEntity entity)
    {
        doc.Entities.Remove(entity);
        // Relationships using the entity at either end go with it, and its narrower entities
        // become top-level.
        doc.Predicates.RemoveAll(p => p.Subject == entity.Id || p.Object == entity.Id);
        foreach (var child in doc.Entities.Where(e => e.Broader == entity.Id)) child.Broader = null;
        _selected = null;
        Changed();
    }

    private static string Join(IEnumerable<string> values) => string.Join(", ", values);

    /// <summary>
    /// Example: "a, , b" gives ["a", "b"]; empty and blank pieces are dropped and the rest trimmed.
    /// </summary>
    private static List<string> Split(string? text) =>
        (text ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();

    private void AddPredicate(OntologyDocument doc)
    {
        // Both ends start at the first entity, or "" when there are none, for the user to change.
        var first = doc.Entities.FirstOrDefault()?.Id ?? "";
        doc.Predicates.Add(new OntologyPredicate { Subject = first, Object = first });
        Changed();
    }

    /// <summary>
    /// Lets the user check the project's models, makes them the member models, and proposes
    /// entities and relationships from their schemas. Nothing is added until accepted.
    /// </summary>
    private async Task ScanAsync(OntologyDocument doc)
    {
        if (_folder == null) return;
        // Maps each model's display name to its full path; when two models share a display name,
        // the first is kept.
        var models = ManifestBuilder.BuildModels(_folder)
            .Select(m => Path.GetFullPath(Path.Combine(_folder, m.Path)))
            .GroupBy(ModelPathDisplay.NameFor, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        var dialog = await DialogService.ShowAsync<ScanOntologyDialog>("Scan Project Models", new DialogParameters<ScanOntologyDialog>
        {
            { x => x.ProjectModelNames, models.Keys.ToList() },
            { x => x.CurrentMembers, doc.MemberModels },
        }, new DialogOptions { MaxWidth = MaxWidth.Small, FullWidth = true });
        var result = await dialog.Result;
        if (result == null || result.Canceled || result.Data is not List<string> selected) return;

        _busy = true;
        // Renders once so the busy state shows before the schema reads start.
        StateHasChanged();
        try
        {
            // Member models are replaced with the selection even if a schema read later fails.
            doc.MemberModels = selected;
            Changed();
            var schemas = new List<OntologySchema>();
            foreach (var name in selected)
                if (await SchemaCache.GetAsync(models[name], name) is { } schema) schemas.Add(schema);
            _suggestions = OntologyDiscovery.Discover(doc, schemas);
            if (_suggestions.Entities.Count == 0 && _suggestions.Predicates.Count == 0)
                Notifications.Add("The scan found nothing new to propose.", Severity.Info);
        }
        catch (Exception ex)
        {
            DebugLogService.LogError("Ontology", $"Scan failed: {ex.Message}", ex.ToString());
            Notifications.Add($"Scan failed: {ex.Message}", Severity.Error);
        }
        finally { _busy = false; }
    }

    /// <summary>Adds the suggested entity, or its new bindings to the entity of that label.</summary>
    private void Accept(OntologyDocument doc, EntitySuggestion suggestion)
    {
        // Labels match without regard to case, so a "customer" suggestion merges into an existing
        // "Customer".
        var entity = doc.Entities.FirstOrDefault(e => string.Equals(e.Label, suggestion.Label, StringComparison.OrdinalIgnoreCase));
        if (entity == null)
        {
            entity = new OntologyEntity { Id = OntologyIds.NewEntityId(suggestion.Label), Label = suggestion.Label };
            doc.Entities.Add(entity);
        }
        // Skips bindings whose model and table, compared without case, the entity already has; key
        // columns are copied into a new list.
        foreach (var b in suggestion.Bindings.Where(b => !entity.Bindings.Any(x =>
                     string.Equals(x.Model, b.Model, StringComparison.OrdinalIgnoreCase) && string.Equals(x.Table, b.Table, StringComparison.OrdinalIgnoreCase))))
            entity.Bindings.Add(new OntologyBinding { Model = b.Model, Table = b.Table, KeyColumns = b.KeyColumns.ToList() });
        Dismiss(suggestion);
        Changed();
    }

    private void Accept(OntologyDocument doc, PredicateSuggestion suggestion)
    {
        // The verb is the user's to write in the Relationships section.
        doc.Predicates.Add(new OntologyPredicate { Subject = suggestion.SubjectId, Object = suggestion.ObjectId });
        Dismiss(suggestion);
        Changed();
    }

    /// <summary>
    /// Replaces the suggestions with a copy whose entity list leaves this suggestion out.
    /// </summary>
    private void Dismiss(EntitySuggestion suggestion) =>
        _suggestions = _suggestions! with { Entities = _suggestions.Entities.Where(s => s != suggestion).ToList() };

    private void Dismiss(PredicateSuggestion suggestion) =>
        _suggestions = _suggestions! with { Predicates = _suggestions.Predicates.Where(s => s != suggestion).ToList() };

    // ── Workbook and documentation ──

    private async Task ExportAsync(OntologyDocument doc, string ext)
    {
        try
        {
            // Picks content and MIME type by extension; any other extension exports .xlsx.
            var (bytes, mime) = ext switch
            {
                ".ods" => (await OntologyXlsx.ExportOdsAsync(doc), "application/vnd.oasis.opendocument.spreadsheet"),
                ".html" => (System.Text.Encoding.UTF8.GetBytes(OntologyDocsExporter.ExportHtml(doc)), "text/html"),
                ".md" => (System.Text.Encoding.UTF8.GetBytes(OntologyDocsExporter.ExportMarkdown(doc)), "text/markdown"),
                _ => (await OntologyXlsx.ExportXlsxAsync(doc), "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet"),
            };
            var filename = OntologyIds.Slug(doc.Label) + ext;
            // Hands the bytes to the page as base64 for the JavaScript downloadFile function to
            // save under the slug-based name.
            await JSRuntime.InvokeVoidAsync("downloadFile", filename, mime, Convert.ToBase64String(bytes));
            Notifications.Add($"Exported {filename}", Severity.Success);
        }
        catch (Exception ex)
        {
            DebugLogService.LogError("Ontology", $"Export failed: {ex.Message}", ex.ToString());
            Notifications.Add($"Export failed: {ex.Message}", Severity.Error);
        }
    }

    private async Task ImportWorkbookAsync(OntologyDocument doc)
    {
        try
        {
            var filePath = await NativeDialogs.ShowFilePickerAsync("Import Ontology Workbook", "*.xlsx;*.ods");
            // A cancelled picker returns an empty path, and nothing is read.
            if (string.IsNullOrEmpty(filePath)) return;
            // The preview only counts and warns; the document changes only in ApplyImport after
            // confirmation.
            var preview = await OntologyXlsx.PreviewImportAsync(doc, await File.ReadAllBytesAsync(filePath), Path.GetExtension(filePath));
            var message = $"This will create {preview.EntitiesToCreate} and update {preview.EntitiesToUpdate} entities, " +
                          $"with {preview.BindingRows} binding(s) and {preview.PredicateRows} relationship(s).";
            // At most six warnings are listed: with 9, six show and then "…and 3 more".
            if (preview.Warnings.Count > 0)
                message += "\n\nWarnings:\n• " + string.Join("\n• ", preview.Warnings.Take(6)) +
                           (preview.Warnings.Count > 6 ? $"\n• …and {preview.Warnings.Count - 6} more" : "");
            if (await DialogService.ShowMessageBoxAsync("Import Ontology Workbook", message, yesText: "Import", cancelText: "Cancel") != true) return;
            var applied = OntologyXlsx.ApplyImport(doc, preview);
            Changed();
            Notifications.Add($"Imported: {applied.EntitiesCreated} entities created, {applied.EntitiesUpdated} updated, " +
                              $"{applied.BindingsAdded + applied.BindingsUpdated} bindings, {applied.PredicatesAdded} relationships.", Severity.Success);
        }
        catch (Exception ex)
        {
            DebugLogService.LogError("Ontology", $"Workbook import failed: {ex.Message}", ex.ToString());
            Notifications.Add($"Import failed: {ex.Message}", Severity.Error);
        }
    }

    // ── Fabric ontology: entity types, bindings, relationship types, publish ──

    private void AddEntityType(FabricOntology ontology)
    {
        // The name counts from the current size, for example "Entity3" when two entity types
        // exist.
        ontology.EntityTypes.Add(new FabricEntityType { Id = FabricOntologyIds.NewId(), Name = "Entity" + (ontology.EntityTypes.Count + 1) });
        Changed();
    }

    private void DeleteEntityType(FabricOntology ontology, FabricEntityType entity)
    {
        ontology.EntityTypes.Remove(entity);
        // Relationship types with this entity type at either end are removed as well.
        ontology.RelationshipTypes.RemoveAll(r => r.Source.EntityTypeId == entity.Id || r.Target.EntityTypeId == entity.Id);
        Changed();
    }

    private void AddProperty(FabricEntityType entity)
    {
        entity.Properties.Add(new FabricProperty { Id = FabricOntologyIds.NewId(), Name = "Property" + (entity.Properties.Count + 1) });
        Changed();
    }

    private void DeleteProperty(FabricEntityType entity, FabricProperty property)
    {
        entity.Properties.Remove(property);
        // The property's id also leaves the entity's id parts.
        entity.EntityIdParts.Remove(property.Id);
        Changed();
    }

    private async Task EditBindingAsync(FabricEntityType entity, FabricDataBinding? existing)
    {
        var dialog = await DialogService.ShowAsync<FabricDataBindingDialog>($"Bind {entity.Name}", new DialogParameters<FabricDataBindingDialog>
        {
            { x => x.Entity, entity },
            { x => x.Existing, existing },
        }, new DialogOptions { MaxWidth = MaxWidth.Medium, FullWidth = true });
        var result = await dialog.Result;
        if (result == null || result.Canceled || result.Data is not FabricDataBinding binding) return;
        // An existing binding is replaced at its index; a new one, or one no longer in the list,
        // is appended.
        var index = existing == null ? -1 : entity.DataBindings.IndexOf(existing);
        if (index >= 0) entity.DataBindings[index] = binding;
        else entity.DataBindings.Add(binding);
        Changed();
    }

    private void AddRelationshipType(FabricOntology ontology)
    {
        // Both ends start at the first entity type, or "" when there are none.
        var first = ontology.EntityTypes.FirstOrDefault()?.Id ?? "";
        ontology.RelationshipTypes.Add(new FabricRelationshipType
        {
            Id = FabricOntologyIds.NewId(),
            Name = "relates" + (ontology.RelationshipTypes.Count + 1),
            Source = new FabricRelationshipEnd { EntityTypeId = first },
            Target = new FabricRelationshipEnd { EntityTypeId = first },
        });
        Changed();
    }

    private async Task ContextualizeAsync(FabricOntology ontology, FabricRelationshipType relationship)
    {
        var source = ontology.EntityTypes.FirstOrDefault(e => e.Id == relationship.Source.EntityTypeId);
        var target = ontology.EntityTypes.FirstOrDefault(e => e.Id == relationship.Target.EntityTypeId);
        // Both ends must resolve to entity types before the dialog can offer their data.
        if (source == null || target == null)
        {
            Notifications.Add("Pick the relationship's source and target entity types first.", Severity.Warning);
            return;
        }
        var dialog = await DialogService.ShowAsync<FabricContextualizationDialog>($"Data for {relationship.Name}", new DialogParameters<FabricContextualizationDialog>
        {
            { x => x.Relationship, relationship },
            { x => x.Source, source },
            { x => x.Target, target },
            { x => x.Existing, relationship.Contextualizations.FirstOrDefault() },
        }, new DialogOptions { MaxWidth = MaxWidth.Medium, FullWidth = true });
        var result = await dialog.Result;
        if (result == null || result.Canceled) return;
        // A returned contextualization replaces the list with that single entry, and the remove
        // marker clears it. Any other data leaves the relationship and the dirty flag as they are.
        if (result.Data is FabricContextualization ctx) relationship.Contextualizations = [ctx];
        else if (result.Data as string == FabricContextualizationDialog.RemoveResult) relationship.Contextualizations.Clear();
        else return;
        Changed();
    }

    private async Task PublishAsync(FabricOntology ontology)
    {
        // The publisher needs the local file path, so an ontology without one cannot be published.
        if (_fabricPath == null) return;
        _busy = true;
        try
        {
            // Workspaces are sorted by name; the ontology's last workspace is preselected.
            var workspaces = (await DeploymentService.GetWorkspacesAsync()).OrderBy(w => w.Name, StringComparer.OrdinalIgnoreCase).ToList();
            var dialog = await DialogService.ShowAsync<PickFabricWorkspaceDialog>("Publish to Fabric", new DialogParameters<PickFabricWorkspaceDialog>
            {
                { x => x.Workspaces, workspaces },
                { x => x.Selected, ontology.PublishedWorkspaceId },
            }, new DialogOptions { MaxWidth = MaxWidth.Small, FullWidth = true });
            var result = await dialog.Result;
            // A cancel here returns inside the try, and the finally block still clears _busy.
            if (result == null || result.Canceled || result.Data is not Guid workspaceId) return;
            var item = await FabricPublisher.PublishAsync(ontology, _fabricPath, workspaceId);
            // A successful publish clears the dirty flag.
            _dirty = false;
            Notifications.Add($"Published '{item.DisplayName}' to Fabric.", Severity.Success);
        }
        catch (Exception ex)
        {
            DebugLogService.LogError("Ontology", $"Publish failed: {ex.Message}", ex.ToString());
            Notifications.Add($"Publish failed: {ex.Message}", Severity.Error);
        }
        finally { _busy = false; }
    }

    /// <summary>
    /// Removes the session handler so this view is no longer notified after disposal.
    /// </summary>
    public void Dispose() => OntologySession.ActiveChanged -= OnActiveChanged;
}
