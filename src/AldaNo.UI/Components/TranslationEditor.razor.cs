/*
 * Lets the user edit the translations of a Tabular model's cultures, using the model held by the
 * session's active model. LoadState reads the cultures from that model and picks the active tab.
 * LoadTranslations then builds a flat row list: each table, followed by its non-RowNumber columns,
 * its measures and its hierarchies, with the selected culture's caption, description and
 * display-folder text. Field edits go straight into the culture through ModelService and mark the
 * session dirty. Adding, renaming or deleting a culture updates the model, records the tab in
 * ActiveObjectPath, reloads and calls NotifySessionChanged. CSV export and import go through
 * ModelService and JS interop, and a read-only text listing of all translations is built when the
 * TMDL view is chosen.
 */
using System.Text;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AnalysisServices.Tabular;
using Microsoft.JSInterop;
using MudBlazor;
using AldaNo.UI.Services;
using AldaNo.UI.Components.Dialogs;
using AldaNo.Core.Services;
using AldaNo.Core.Services.Interfaces;

namespace AldaNo.UI.Components
{
    public partial class TranslationEditor : IDisposable
    {
        [Inject] private ModelSessionService SessionService { get; set; } = default!;
        [Inject] private IModelService ModelService { get; set; } = default!;
        [Inject] private IDialogService DialogService { get; set; } = default!;
        [Inject] private NotificationService Notifications { get; set; } = default!;
        [Inject] private DebugLogService DebugLogService { get; set; } = default!;
        [Inject] private ThemeService ThemeService { get; set; } = default!;
        [Inject] private SemanticScript.Core.Completion.IEditorContext EditorContext { get; set; } = default!;

        private List<Culture> _cultures = new();
        private Culture? _selectedCulture;
        /// <summary>
        /// "Form" or "TMDL". _tmdlContent is rebuilt only when the mode is set to "TMDL" through
        /// OnViewModeChanged.
        /// </summary>
        private string _viewMode = "Form";
        private string _tmdlContent = "";

        /// <summary>
        /// LoadTranslations clears and refills this list in place rather than replacing it.
        /// </summary>
        private List<TranslationRow> _translationRows = new();
        private string _searchText = "";
        /// <summary>
        /// A non-null value means a tab is in inline-rename mode. It holds the culture's name from
        /// before the rename, and _renameText is the edit buffer.
        /// </summary>
        private string? _renamingTabName;
        private string _renameText = "";
        private ElementReference? _renameInput;
        private InputFile? _fileInput;
        [Inject] private IJSRuntime JSRuntime { get; set; } = default!;

        /// <summary>
        /// Name of the selected culture tab. LoadState keeps it across reloads while that culture
        /// still exists.
        /// </summary>
        private string? _activeTabName;

        /// <summary>
        /// Case-insensitive substring match on object name, table name and translated caption. A
        /// blank or whitespace-only search returns every row. Descriptions and display folders are
        /// not searched, so "sales" matches a column of table "Sales" but not a row whose
        /// description alone contains it.
        /// </summary>
        private IEnumerable<TranslationRow> FilteredRows
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(_searchText))
                    return _translationRows.Where(r =>
                        r.ObjectName.Contains(_searchText, StringComparison.OrdinalIgnoreCase) ||
                        r.TableName.Contains(_searchText, StringComparison.OrdinalIgnoreCase) ||
                        r.TranslatedCaption.Contains(_searchText, StringComparison.OrdinalIgnoreCase));
                return _translationRows;
            }
        }

        protected override void OnInitialized()
        {
            // Subscriptions are made before the first load, and Dispose removes them.
            SessionService.SessionChanged += OnSessionChanged;
            ThemeService.ThemeChanged += OnThemeChanged;
            LoadState();
        }

        /// <summary>
        /// InvokeAsync is used because the event may be raised outside the component's render
        /// context.
        /// </summary>
        private void OnThemeChanged() => InvokeAsync(StateHasChanged);

        private void OnSessionChanged()
        {
            LoadState();
            InvokeAsync(StateHasChanged);
        }

        /// <summary>
        /// Chooses the active tab in priority order: the culture named in ActiveObjectPath, then
        /// the current tab, then the first culture. It then resolves _selectedCulture and rebuilds
        /// the rows.
        /// </summary>
        private void LoadState()
        {
            var model = SessionService.ActiveModel?.TomModel?.Model;
            if (model == null)
            {
                // With no model, cultures and rows are emptied but _activeTabName is left as it
                // was.
                _cultures = new();
                _selectedCulture = null;
                _translationRows = new();
                return;
            }

            _cultures = model.Cultures.ToList();

            var activePath = SessionService.ActiveModel?.ActiveObjectPath;
            if (activePath != null && activePath.StartsWith("Translations/"))
            {
                // For example, "Translations/de-DE" gives "de-DE". If no culture has that name,
                // the first culture is used.
                var cultureName = activePath.Substring("Translations/".Length);
                var culture = _cultures.FirstOrDefault(c => c.Name == cultureName);
                if (culture != null) _activeTabName = cultureName;
                else if (_cultures.Count > 0) _activeTabName = _cultures[0].Name;
            }
            else if (_activeTabName == null && _cultures.Count > 0)
            {
                // When the path is not a translations path and no tab is set yet, the first
                // culture is chosen. A tab that is already set is kept.
                _activeTabName = _cultures[0].Name;
            }

            // Final guard for a tab whose culture is gone, such as after a delete: fall back to
            // the first culture, or to null when none remain.
            if (_activeTabName != null && !_cultures.Any(c => c.Name == _activeTabName))
            {
                _activeTabName = _cultures.Count > 0 ? _cultures[0].Name : null;
            }

            // Null when there are no cultures, and LoadTranslations then leaves the row list
            // empty.
            _selectedCulture = _cultures.FirstOrDefault(c => c.Name == _activeTabName);
            LoadTranslations();
        }

        /// <summary>
        /// Row order follows the model: each table row comes directly before its columns, measures
        /// and hierarchies. A missing translation becomes "". Table rows never carry a display
        /// folder.
        /// </summary>
        private void LoadTranslations()
        {
            _translationRows.Clear();
            var model = SessionService.ActiveModel?.TomModel?.Model;
            // The list has already been cleared, so an early return leaves no rows.
            if (model == null || _selectedCulture == null) return;

            foreach (var table in model.Tables)
            {
                _translationRows.Add(new TranslationRow
                {
                    ObjectType = "Table",
                    TableName = "",
                    ObjectName = table.Name,
                    OriginalName = table.Name,
                    MetadataObject = table,
                    SupportsDisplayFolder = false,
                    TranslatedCaption = _selectedCulture.ObjectTranslations[table, TranslatedProperty.Caption]?.Value ?? "",
                    TranslatedDescription = _selectedCulture.ObjectTranslations[table, TranslatedProperty.Description]?.Value ?? "",
                    TranslatedDisplayFolder = "",
                });

                // RowNumber columns are left out, so they get no row and cannot be translated
                // here.
                foreach (var column in table.Columns.Where(c => c.Type != ColumnType.RowNumber))
                {
                    _translationRows.Add(new TranslationRow
                    {
                        ObjectType = "Column",
                        TableName = table.Name,
                        ObjectName = column.Name,
                        OriginalName = column.Name,
                        MetadataObject = column,
                        SupportsDisplayFolder = true,
                        TranslatedCaption = _selectedCulture.ObjectTranslations[column, TranslatedProperty.Caption]?.Value ?? "",
                        TranslatedDescription = _selectedCulture.ObjectTranslations[column, TranslatedProperty.Description]?.Value ?? "",
                        TranslatedDisplayFolder = _selectedCulture.ObjectTranslations[column, TranslatedProperty.DisplayFolder]?.Value ?? "",
                    });
                }

                foreach (var measure in table.Measures)
                {
                    _translationRows.Add(new TranslationRow
                    {
                        ObjectType = "Measure",
                        TableName = table.Name,
                        ObjectName = measure.Name,
                        OriginalName = measure.Name,
                        MetadataObject = measure,
                        SupportsDisplayFolder = true,
                        TranslatedCaption = _selectedCulture.ObjectTranslations[measure, TranslatedProperty.Caption]?.Value ?? "",
                        TranslatedDescription = _selectedCulture.ObjectTranslations[measure, TranslatedProperty.Description]?.Value ?? "",
                        TranslatedDisplayFolder = _selectedCulture.ObjectTranslations[measure, TranslatedProperty.DisplayFolder]?.Value ?? "",
                    });
                }

                foreach (var hierarchy in table.Hierarchies)
                {
                    _translationRows.Add(new TranslationRow
                    {
                        ObjectType = "Hierarchy",
                        TableName = table.Name,
                        ObjectName = hierarchy.Name,
                        OriginalName = hierarchy.Name,
                        MetadataObject = hierarchy,
                        SupportsDisplayFolder = true,
                        TranslatedCaption = _selectedCulture.ObjectTranslations[hierarchy, TranslatedProperty.Caption]?.Value ?? "",
                        TranslatedDescription = _selectedCulture.ObjectTranslations[hierarchy, TranslatedProperty.Description]?.Value ?? "",
                        TranslatedDisplayFolder = _selectedCulture.ObjectTranslations[hierarchy, TranslatedProperty.DisplayFolder]?.Value ?? "",
                    });
                }
            }
        }

        /// <summary>
        /// Clicking the current tab does nothing. Switching clears the search and writes
        /// ActiveObjectPath, so a later LoadState restores this tab.
        /// </summary>
        private void SwitchTab(string name)
        {
            if (name == _activeTabName) return;
            _activeTabName = name;
            _selectedCulture = _cultures.FirstOrDefault(c => c.Name == name);
            _searchText = "";
            LoadTranslations();
            if (SessionService.ActiveModel != null)
                SessionService.ActiveModel.ActiveObjectPath = $"Translations/{name}";
            StateHasChanged();
        }

        /// <summary>
        /// The dialog returns a culture code string. A cancel, a null result or non-string data
        /// ends the method without changing the model.
        /// </summary>
        private async Task AddLanguage()
        {
            var db = SessionService.ActiveModel?.TomModel;
            if (db == null) return;

            var parameters = new DialogOptions { MaxWidth = MaxWidth.Small, FullWidth = true };
            var dialog = await DialogService.ShowAsync<AddCultureDialog>("Add Language", parameters);
            var result = await dialog.Result;
            if (result == null || result.Canceled) return;
            if (result.Data is not string cultureInfoCode) return;

            try
            {
                ModelService.AddCulture(db, cultureInfoCode);
                // The null-forgiving access relies on db having come from ActiveModel a few lines
                // above.
                SessionService.MarkDirty(SessionService.ActiveModel!.Id);
                _activeTabName = cultureInfoCode;
                LoadState();
                // Recording the path lets later LoadState calls select the new culture.
                if (SessionService.ActiveModel != null)
                    SessionService.ActiveModel.ActiveObjectPath = $"Translations/{cultureInfoCode}";
                SessionService.NotifySessionChanged();
                Notifications.Add($"Added language: {cultureInfoCode}", Severity.Success);
            }
            catch (Exception ex)
            {
                // Failures are logged with the full exception text and shown to the user with only
                // the message.
                DebugLogService.LogError("TranslationEditor", $"Failed to add language: {ex.Message}", ex.ToString());
                Notifications.Add($"Failed to add language: {ex.Message}", Severity.Error);
            }
        }

        /// <summary>
        /// Puts the given tab into rename mode, with the buffer starting at the current name.
        /// </summary>
        private void StartRename(Culture culture)
        {
            _renamingTabName = culture.Name;
            _renameText = culture.Name;
        }

        private void OnRenameKeyDown(KeyboardEventArgs e)
        {
            // Enter commits and Escape cancels. Other keys leave rename mode active.
            if (e.Key == "Enter") FinishRename();
            else if (e.Key == "Escape") { _renamingTabName = null; StateHasChanged(); }
        }

        /// <summary>
        /// The culture is looked up by its old name. An empty name, an unchanged name or a name
        /// already in use ends rename mode without changing anything, and a name in use also shows
        /// a warning. Input is trimmed, so " fr-FR " is stored as "fr-FR".
        /// </summary>
        private void FinishRename()
        {
            if (_renamingTabName == null) return;
            var db = SessionService.ActiveModel?.TomModel;
            var culture = db?.Model.Cultures.Find(_renamingTabName);
            if (culture == null || db == null) { _renamingTabName = null; return; }

            var newName = _renameText.Trim();
            if (string.IsNullOrEmpty(newName) || newName == _renamingTabName)
            { _renamingTabName = null; return; }

            if (db.Model.Cultures.Find(newName) != null)
            {
                Notifications.Add($"A language '{newName}' already exists.", Severity.Warning);
                _renamingTabName = null;
                return;
            }

            try
            {
                // The rename is made in place on the TOM culture object, so its translations stay
                // with it.
                culture.Name = newName;
                _activeTabName = newName;
                SessionService.MarkDirty(SessionService.ActiveModel!.Id);
                if (SessionService.ActiveModel != null)
                    SessionService.ActiveModel.ActiveObjectPath = $"Translations/{newName}";
                // LoadState runs after the path is updated, so it picks the tab under the new
                // name.
                LoadState();
                SessionService.NotifySessionChanged();
            }
            catch (Exception ex)
            {
                DebugLogService.LogError("TranslationEditor", $"Failed to rename language: {ex.Message}", ex.ToString());
                Notifications.Add($"Failed to rename: {ex.Message}", Severity.Error);
            }
            // Rename mode is left after both success and failure.
            _renamingTabName = null;
        }

        private async Task DeleteLanguage()
        {
            // Acts on the selected tab's culture. Its name is captured before the await, because
            // _selectedCulture is replaced by the reload.
            if (_selectedCulture == null) return;
            var db = SessionService.ActiveModel?.TomModel;
            if (db == null) return;

            var cultureName = _selectedCulture.Name;
            var confirm = await DialogService.ShowMessageBoxAsync("Delete Language",
                $"Are you sure you want to delete the '{cultureName}' translation? This cannot be undone.",
                "Delete", null, "Cancel");
            // ShowMessageBoxAsync yields a nullable bool. Only an explicit true deletes, and
            // closing the box counts as cancel.
            if (confirm != true) return;

            try
            {
                ModelService.DeleteCulture(db, cultureName);
                SessionService.MarkDirty(SessionService.ActiveModel!.Id);
                // Clearing the tab makes LoadState fall back to the first remaining culture, or to
                // none.
                _activeTabName = null;
                LoadState();
                if (SessionService.ActiveModel != null)
                    SessionService.ActiveModel.ActiveObjectPath = _cultures.Count > 0 ? $"Translations/{_cultures[0].Name}" : "Translations";
                SessionService.NotifySessionChanged();
                Notifications.Add($"Deleted language: {cultureName}", Severity.Success);
            }
            catch (Exception ex)
            {
                DebugLogService.LogError("TranslationEditor", $"Failed to delete language: {ex.Message}", ex.ToString());
                Notifications.Add($"Failed to delete language: {ex.Message}", Severity.Error);
            }
        }

        /// <summary>
        /// A blank or whitespace-only value removes the model's caption translation instead of
        /// storing it. The row still keeps the raw text, so "  " stays visible in the field while
        /// the model entry is cleared.
        /// </summary>
        private void OnCaptionChanged(TranslationRow row, string value)
        {
            if (_selectedCulture == null) return;
            row.TranslatedCaption = value;
            if (string.IsNullOrWhiteSpace(value))
                ModelService.ClearTranslation(_selectedCulture, row.MetadataObject, TranslatedProperty.Caption);
            else
                ModelService.SetTranslation(_selectedCulture, row.MetadataObject, TranslatedProperty.Caption, value);
            MarkDirty();
        }

        /// <summary>
        /// Same pattern as captions, applied to the description translation.
        /// </summary>
        private void OnDescriptionChanged(TranslationRow row, string value)
        {
            if (_selectedCulture == null) return;
            row.TranslatedDescription = value;
            if (string.IsNullOrWhiteSpace(value))
                ModelService.ClearTranslation(_selectedCulture, row.MetadataObject, TranslatedProperty.Description);
            else
                ModelService.SetTranslation(_selectedCulture, row.MetadataObject, TranslatedProperty.Description, value);
            MarkDirty();
        }

        private void OnDisplayFolderChanged(TranslationRow row, string value)
        {
            // Table rows have SupportsDisplayFolder false, so display-folder edits on them are
            // ignored.
            if (_selectedCulture == null || !row.SupportsDisplayFolder) return;
            row.TranslatedDisplayFolder = value;
            if (string.IsNullOrWhiteSpace(value))
                ModelService.ClearTranslation(_selectedCulture, row.MetadataObject, TranslatedProperty.DisplayFolder);
            else
                ModelService.SetTranslation(_selectedCulture, row.MetadataObject, TranslatedProperty.DisplayFolder, value);
            MarkDirty();
        }

        private async Task ExportToCsv()
        {
            if (_selectedCulture == null) return;
            var db = SessionService.ActiveModel?.TomModel;
            if (db == null) return;

            try
            {
                // The CSV covers only the selected culture. Its bytes are Base64-encoded to pass
                // through JS interop as a string.
                var bytes = ModelService.ExportTranslationsToCsv(db, _selectedCulture.Name);
                var base64 = Convert.ToBase64String(bytes);
                // For example, culture "nl-NL" is downloaded as "translations_nl-NL.csv".
                var fileName = $"translations_{_selectedCulture.Name}.csv";
                await DownloadFile(fileName, "text/csv", base64);
                Notifications.Add($"Exported translations for {_selectedCulture.Name}", Severity.Success);
            }
            catch (Exception ex)
            {
                DebugLogService.LogError("TranslationEditor", $"Export failed: {ex.Message}", ex.ToString());
                Notifications.Add($"Export failed: {ex.Message}", Severity.Error);
            }
        }

        private async Task TriggerFileInput()
        {
            // Clicks the InputFile element through JS. Nothing happens if it has not been rendered
            // yet.
            var element = _fileInput?.Element;
            if (element.HasValue)
                await JSRuntime.InvokeVoidAsync("HTMLElement.prototype.click.call", _fileInput!.Element);
        }

        private async Task OnCsvFileSelected(InputFileChangeEventArgs e)
        {
            var file = e.File;
            if (_selectedCulture == null || file == null) return;
            var db = SessionService.ActiveModel?.TomModel;
            if (db == null) return;

            try
            {
                // The read is capped at 10 * 1024 * 1024 = 10,485,760 bytes. A larger file makes
                // OpenReadStream throw, and the catch below reports it.
                await using var inputStream = file.OpenReadStream(10 * 1024 * 1024);
                await using var memStream = new MemoryStream();
                // The browser stream is read asynchronously into memory, so that
                // ImportTranslationsFromCsv gets a complete, seekable stream.
                await inputStream.CopyToAsync(memStream);
                // Rewinds the stream after the copy, so the importer reads from the first byte
                // rather than from the end.
                memStream.Position = 0;

                ModelService.ImportTranslationsFromCsv(db, _selectedCulture.Name, memStream);
                // The rows are rebuilt so the form shows the imported values. Only the selected
                // culture is targeted.
                LoadTranslations();
                MarkDirty();
                Notifications.Add($"Imported translations for {_selectedCulture.Name}", Severity.Success);
            }
            catch (Exception ex)
            {
                DebugLogService.LogError("TranslationEditor", $"Import failed: {ex.Message}", ex.ToString());
                Notifications.Add($"Import failed: {ex.Message}", Severity.Error);
            }
        }


        private async Task DownloadFile(string fileName, string contentType, string base64)
        {
            // Depends on a JavaScript function named "downloadFile" being present in the page.
            await JSRuntime.InvokeVoidAsync("downloadFile", fileName, contentType, base64);
        }

        /// <summary>
        /// Marks the active model dirty. It does nothing when no model is active.
        /// </summary>
        private void MarkDirty()
        {
            if (SessionService.ActiveModel != null)
                SessionService.MarkDirty(SessionService.ActiveModel.Id);
        }

        // ── TMDL View ─────────────────────────────────────────────
        private void OnViewModeChanged(string mode)
        {
            // Switching to "TMDL" rebuilds the text from the current model. Switching back to
            // "Form" leaves the rows unchanged.
            _viewMode = mode;
            if (mode == "TMDL") RefreshTmdl();
        }

        /// <summary>
        /// Writes one "culture 'name'" header per culture, with a blank line between cultures.
        /// Under each header it writes one tab-indented line per non-empty translation, for example
        /// "\tcolumn 'Sales'.'Amount' &gt; caption = 'Betrag'".
        /// </summary>
        private void RefreshTmdl()
        {
            var model = SessionService.ActiveModel?.TomModel?.Model;
            if (model == null) return;

            try
            {
                var sb = new StringBuilder();
                foreach (var culture in model.Cultures)
                {
                    // The separator is added only before the second and later cultures, so the
                    // text never starts with a blank line.
                    if (sb.Length > 0) sb.AppendLine();
                    sb.AppendLine($"culture '{culture.Name}'");

                    foreach (var trans in culture.ObjectTranslations)
                    {
                        var obj = trans.Object;
                        var propName = trans.Property switch
                        {
                            TranslatedProperty.Caption => "caption",
                            TranslatedProperty.Description => "description",
                            TranslatedProperty.DisplayFolder => "displayFolder",
                            _ => trans.Property.ToString().ToLowerInvariant(),
                        };

                        if (!string.IsNullOrEmpty(trans.Value))
                        {
                            var objType = obj switch
                            {
                                Table t => $"table '{t.Name}'",
                                Column c => $"column '{c.Table?.Name}'.'{c.Name}'",
                                Measure m => $"measure '{m.Table?.Name}'.'{m.Name}'",
                                Hierarchy h => $"hierarchy '{h.Table?.Name}'.'{h.Name}'",
                                _ => $"'{obj?.GetType().Name}'"
                            };
                            sb.AppendLine($"\t{objType} > {propName} = '{trans.Value}'");
                        }
                    }
                }
                // TrimEnd removes the final line break left by AppendLine.
                _tmdlContent = sb.ToString().TrimEnd();
            }
            catch (Exception ex)
            {
                DebugLogService.LogError("TranslationEditor", $"Failed to serialize TMDL: {ex.Message}", ex.ToString());
                // On failure the view shows the error text in place of the listing.
                _tmdlContent = $"// Error serializing TMDL: {ex.Message}";
            }
        }

        public void Dispose()
        {
            // Unsubscribes from the session and theme services so their events stop calling this
            // component after disposal.
            SessionService.SessionChanged -= OnSessionChanged;
            ThemeService.ThemeChanged -= OnThemeChanged;
        }

        // ── Row model ─────────────────────────────────────────────
        public class TranslationRow
        {
            /// <summary>
            /// One editable line of the grid. ObjectType is "Table", "Column", "Measure" or
            /// "Hierarchy".
            /// </summary>
            public string ObjectType { get; set; } = "";
            /// <summary>
            /// Empty for table rows and the owning table's name for all other rows.
            /// </summary>
            public string TableName { get; set; } = "";
            public string ObjectName { get; set; } = "";
            /// <summary>
            /// Every row built here sets this to the same value as ObjectName.
            /// </summary>
            public string OriginalName { get; set; } = "";
            /// <summary>
            /// The TOM object used as the key when reading and writing this row's translations.
            /// </summary>
            public MetadataObject MetadataObject { get; set; } = default!;
            public string TranslatedCaption { get; set; } = "";
            public string TranslatedDescription { get; set; } = "";
            public string TranslatedDisplayFolder { get; set; } = "";
            /// <summary>
            /// False only for table rows. OnDisplayFolderChanged checks it before writing.
            /// </summary>
            public bool SupportsDisplayFolder { get; set; }
        }
    }
}
