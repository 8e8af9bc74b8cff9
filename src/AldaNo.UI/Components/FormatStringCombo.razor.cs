/*
 * Code-behind for a Blazor component that edits one format string through a category dropdown plus
 * decimals, thousands-separator and negative-format settings. When Value arrives from the parent,
 * SyncFromValue parses it into those fields, or matches it against custom formats from settings,
 * and sets which options apply. Each user edit updates the fields, refreshes the preview and
 * rebuilds a format string that is sent back through ValueChanged. Category lookups combine
 * FormatStringHelper's built-in list with custom entries read from settings on every call. A
 * _suppressUpdate flag stops the component's own emitted value from being re-synced, and an empty
 * incoming Value gets a default category that is emitted after the next render.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MudBlazor;
using Microsoft.AspNetCore.Components;
using AldaNo.Core.Helpers;
using AldaNo.Core.Models;
using AldaNo.Core.Services;
using AldaNo.Core.Services.Interfaces;

namespace AldaNo.UI.Components
{
    public partial class FormatStringCombo
    {
        /// <summary>
        /// Two-way bound format string; null or empty makes SyncFromValue pick a default category
        /// from DataType.
        /// </summary>
        [Parameter] public string Value { get; set; }
        [Parameter] public EventCallback<string> ValueChanged { get; set; }
        [Parameter] public string Label { get; set; } = "Format";
        [Parameter] public string Class { get; set; }
        /// <summary>When true, shows a required asterisk on the category dropdown.</summary>
        [Parameter] public bool Required { get; set; }
        /// <summary>
        /// Optional DataType to constrain the visible format options.
        /// When set, only categories sensible for that type are shown.
        /// </summary>
        [Parameter] public string DataType { get; set; }

        [Inject] private DebugLogService DebugLog { get; set; }
        /// <summary>
        /// Source of the four custom format lists merged by GetCustomFormats.
        /// </summary>
        [Inject] private ISettingsService SettingsService { get; set; }

        /// <summary>
        /// Key of the selected FormatCategory, matched against Key in every lookup; null means no
        /// category is selected.
        /// </summary>
        private string _category;
        private int _decimals;
        private bool _thousandsSeparator;
        private FormatStringHelper.NegativeFormat _negativeFormat;
        /// <summary>
        /// The three visibility flags are set together, by UpdateVisibility or by the custom-format
        /// branch of SyncFromValue.
        /// </summary>
        private bool _showDecimals;
        private bool _showThousandsSeparator;
        private bool _showNegativeFormat;
        private string _preview;

        // Tracks whether we are re-rendering from an external Value change
        private bool _suppressUpdate;
        /// <summary>
        /// Set by SyncFromValue when Value was empty and cleared by OnAfterRenderAsync, so the
        /// default is emitted once, outside OnParametersSet.
        /// </summary>
        private bool _needsDefaultEmit;

        protected override void OnParametersSet()
        {
            // While EmitValue or OnCategoryChanged awaits ValueChanged, the parent may pass back
            // the value just sent; skipping the sync keeps the current fields instead of
            // re-parsing them.
            if (_suppressUpdate) return;
            SyncFromValue();
        }

        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            // After first render with a default applied, notify parent so the
            // property is immediately persisted.
            if (_needsDefaultEmit)
            {
                // Cleared before the await so a render caused by the callback does not emit the
                // default a second time.
                _needsDefaultEmit = false;
                await EmitValue();
                // OnAfterRenderAsync does not re-render on its own, so this asks for one after the
                // default has been emitted.
                StateHasChanged();
            }
        }

        // ── Sync Value → internal state ────────────────────────────────────────────

        private void SyncFromValue()
        {
            DebugLog.Log("FormatStringCombo", $"SyncFromValue: Value='{Value}', DataType='{DataType}'");

            // DefaultCategoryForDataType always yields a key, so an empty Value always ends with a
            // default emit pending; for example, DataType "Text" gives category "text" with 0
            // decimals.
            if (string.IsNullOrEmpty(Value))
            {
                _category = DefaultCategoryForDataType(DataType);
                _decimals = 0;
                _thousandsSeparator = false;
                _negativeFormat = FormatStringHelper.NegativeFormat.Minus;
                UpdateVisibility();
                UpdatePreview();
                // Emit the default so the caller persists it, but not inside OnParametersSet
                _needsDefaultEmit = _category != null;
                return;
            }

            // When the parser returns no CategoryKey, the value is compared case-insensitively
            // with each custom format's BaseFormat before giving up.
            var result = FormatStringHelper.ParseFormatString(Value);
            if (result.CategoryKey == null)
            {
                // Check if it's a known custom format string
                var customCategory = GetCustomFormats()
                    .FirstOrDefault(c => string.Equals(c.BaseFormat, Value, System.StringComparison.OrdinalIgnoreCase));

                if (customCategory != null)
                {
                    // A custom format is used as a fixed string, so the option fields are reset
                    // and all three options are hidden.
                    _category = customCategory.Key;
                    _decimals = 0;
                    _thousandsSeparator = false;
                    _negativeFormat = FormatStringHelper.NegativeFormat.Minus;
                    _showDecimals = false;
                    _showThousandsSeparator = false;
                    _showNegativeFormat = false;
                    UpdatePreview();
                    return;
                }
            }

            // Reached for a parsed built-in category and also for an unmatched string; in the
            // latter case _category becomes null, every option is hidden and the preview is
            // cleared.
            _category = result.CategoryKey;
            _decimals = result.Decimals;
            _thousandsSeparator = result.ThousandsSeparator;
            _negativeFormat = result.NegativeFormat;
            UpdateVisibility();
            UpdatePreview();
        }

        private void UpdateVisibility()
        {
            // Decimals follow the category's SupportsDecimals, the separator applies to four fixed
            // keys, and the negative format applies only to currency.
            var cat = GetAllCategoriesWithCustom().FirstOrDefault(c => c.Key == _category);
            _showDecimals = cat?.SupportsDecimals ?? false;
            _showThousandsSeparator = _category == "whole_number" || _category == "decimal"
                                   || _category == "currency" || _category == "percentage";
            _showNegativeFormat = _category == "currency";
        }

        // ── Category helpers ──────────────────────────────────────────────────────

        private static string CategoryLabel(FormatStringHelper.FormatCategory cat)
        {
            // Date format options show a live sample value rather than a generic description.
            if (!FormatStringHelper.DateCategories.Any(d => d.Key == cat.Key))
                return cat.Description;
            // Date categories are labelled with a formatted sample built from their BaseFormat.
            return FormatStringHelper.DateSampleLabel(cat.BaseFormat, cat.Description);
        }

        /// <summary>
        /// Dropdown list: General first, then the group chosen by DataType, then custom formats; a
        /// null or unlisted DataType gives only General plus the custom formats.
        /// </summary>
        private List<FormatStringHelper.FormatCategory> GetCategories()
        {
            var list = new List<FormatStringHelper.FormatCategory>();

            // Always include "General"
            list.Add(new FormatStringHelper.FormatCategory("general", "General", "General", false, false));

            // Add DataType-specific categories
            var dataTypeSpecific = DataType switch
            {
                "Boolean" or "TRUE/FALSE" => FormatStringHelper.BoolCategories,
                "Text" => FormatStringHelper.OtherCategories.Where(c => c.Key == "text").ToList(),
                "Date" or "DateTime" => FormatStringHelper.DateCategories,
                "Decimal" or "Percentage" or "Currency" or "Whole Number" or "Decimal Number"
                                => FormatStringHelper.NumericCategories,
                _ => new List<FormatStringHelper.FormatCategory>()
            };

            list.AddRange(dataTypeSpecific);
            list.AddRange(GetCustomFormats());

            return list;
        }

        /// <summary>
        /// Reads four settings lists in a fixed order, skipping null or blank entries. The key is
        /// "custom_" plus the trimmed format, so a format that appears in two lists produces
        /// duplicate keys, and FirstOrDefault lookups resolve to the earlier list's entry.
        /// </summary>
        private List<FormatStringHelper.FormatCategory> GetCustomFormats()
        {
            var custom = new List<FormatStringHelper.FormatCategory>();

            // Merge from CustomNumberFormatEntries (new metadata-rich format)
            foreach (var entry in (SettingsService.Settings.CustomNumberFormatEntries ?? new System.Collections.Generic.List<AldaNo.Core.Models.FormatLibraryEntry>()))
            {
                if (entry == null || string.IsNullOrWhiteSpace(entry.Format)) continue;
                // Named entries use their trimmed name as the label, and unnamed ones fall back to
                // "Custom".
                var label = string.IsNullOrWhiteSpace(entry.Name) ? "Custom" : entry.Name.Trim();
                custom.Add(new FormatStringHelper.FormatCategory(
                    "custom_" + entry.Format.Trim(), label,
                    entry.Format.Trim(), false, false));
            }

            // Merge from legacy CustomNumberFormats list
            foreach (var fmt in (SettingsService.Settings.CustomNumberFormats ?? new System.Collections.Generic.List<string>()))
            {
                if (string.IsNullOrWhiteSpace(fmt)) continue;
                // Legacy entries have no name, so the format itself is shown after a "Custom: "
                // prefix.
                custom.Add(new FormatStringHelper.FormatCategory(
                    "custom_" + fmt.Trim(), "Custom: " + fmt.Trim(), fmt.Trim(), false, false));
            }

            foreach (var entry in (SettingsService.Settings.CustomDateFormatEntries ?? new System.Collections.Generic.List<AldaNo.Core.Models.FormatLibraryEntry>()))
            {
                if (entry == null || string.IsNullOrWhiteSpace(entry.Format)) continue;
                var label = string.IsNullOrWhiteSpace(entry.Name) ? "Custom" : entry.Name.Trim();
                custom.Add(new FormatStringHelper.FormatCategory(
                    "custom_" + entry.Format.Trim(), label,
                    entry.Format.Trim(), false, false));
            }

            // Merge from legacy CustomDateFormats list
            foreach (var fmt in (SettingsService.Settings.CustomDateFormats ?? new System.Collections.Generic.List<string>()))
            {
                if (string.IsNullOrWhiteSpace(fmt)) continue;
                custom.Add(new FormatStringHelper.FormatCategory(
                    "custom_" + fmt.Trim(), "Custom: " + fmt.Trim(), fmt.Trim(), false, false));
            }

            return custom;
        }

        private List<FormatStringHelper.FormatCategory> GetAllCategoriesWithCustom()
        {
            // Used for key lookups regardless of DataType, so a stored category still resolves
            // when GetCategories would filter it out of the dropdown.
            var all = FormatStringHelper.GetAllCategories();
            all.AddRange(GetCustomFormats());
            return all;
        }

        private static string DefaultCategoryForDataType(string dataType)
        {
            return dataType switch
            {
                "Text" => "text",
                "Boolean" or "TRUE/FALSE" => "bool_truefalse",
                _ => "general"
            };
        }

        // ── Preview ────────────────────────────────────────────────────────────────

        private void UpdatePreview()
        {
            // A null key or an unknown key both leave the preview empty.
            if (_category == null) { _preview = null; return; }

            var cat = GetAllCategoriesWithCustom().FirstOrDefault(c => c.Key == _category);
            if (cat == null) { _preview = null; return; }

            var fmtStr = FormatStringHelper.BuildFormatString(cat, _decimals, _thousandsSeparator, _negativeFormat);
            // For Date or DateTime, a built "General" string is previewed as "Short Date".
            if (IsDateType && string.Equals(fmtStr, "General", System.StringComparison.OrdinalIgnoreCase))
                _preview = FormatStringHelper.FormatSampleValue("Short Date");
            else
                _preview = FormatStringHelper.FormatSampleValue(fmtStr, cat.IsPercent);
        }

        /// <summary>True when the data type is a date/datetime — General → Short Date in preview.</summary>
        private bool IsDateType
        {
            get
            {
                return DataType == "Date" || DataType == "DateTime";
            }
        }

        // ── Emit value back to parent ──────────────────────────────────────────────

        private async Task EmitValue()
        {
            // An unknown category key emits nothing and leaves Value unchanged.
            var cat = GetAllCategoriesWithCustom().FirstOrDefault(c => c.Key == _category);
            if (cat == null) return;

            var result = FormatStringHelper.BuildFormatString(cat, _decimals, _thousandsSeparator, _negativeFormat);

            // Suppress parameter sync when we fire the callback
            _suppressUpdate = true;
            // Value is updated locally before the callback so the component's own parameter
            // matches what it sends.
            Value = result;
            await ValueChanged.InvokeAsync(result);
            _suppressUpdate = false;
        }

        // ── Event handlers ─────────────────────────────────────────────────────────

        private async Task OnCategoryChanged(string value)
        {
            // Clearing the category resets every option and emits null directly, because EmitValue
            // returns early without a matching category.
            _category = value;
            if (_category == null)
            {
                _showDecimals = false;
                _showThousandsSeparator = false;
                _showNegativeFormat = false;
                _decimals = 0;
                _thousandsSeparator = false;
                _negativeFormat = FormatStringHelper.NegativeFormat.Minus;
                _preview = null;
                _suppressUpdate = true;
                Value = null;
                await ValueChanged.InvokeAsync(null);
                _suppressUpdate = false;
                return;
            }
            // Visibility must be recomputed before the resets below, because they depend on the
            // new category's flags.
            UpdateVisibility();

            // Reset defaults when switching category
            if (!_showDecimals) _decimals = 0;
            if (!_showThousandsSeparator) _thousandsSeparator = false;
            if (!_showNegativeFormat) _negativeFormat = FormatStringHelper.NegativeFormat.Minus;

            UpdatePreview();
            await EmitValue();
        }

        private async Task OnDecimalsChanged(int value)
        {
            // Option handlers store the new value, refresh the preview, then emit the rebuilt
            // format string; the preview is computed before the await so it is never left behind
            // the emitted value.
            _decimals = value;
            UpdatePreview();
            await EmitValue();
        }

        private async Task OnThousandsSeparatorChanged(bool value)
        {
            _thousandsSeparator = value;
            UpdatePreview();
            await EmitValue();
        }

        private async Task OnNegativeFormatChanged(FormatStringHelper.NegativeFormat value)
        {
            _negativeFormat = value;
            UpdatePreview();
            await EmitValue();
        }
    }
}
