/*
 * Renders an input for picking a source column name, choosing one of two MudBlazor inputs by
 * whether Columns holds any entries. With columns, a MudAutocomplete gets its suggestions from
 * SearchAsync and shows each name's data type beside it via TypeOf. Without them, a MudTextField
 * takes plain text. Both inputs receive Value and send edits back through ValueChanged, so the
 * parent holds the current name. A small style block for the type label is emitted after either
 * input.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using MudBlazor;
using AldaNo.Core.Services.Interfaces;

namespace AldaNo.UI.Components
{
    public class FabricColumnField : ComponentBase
    {
        [Parameter] public string Value { get; set; } = "";
        [Parameter] public EventCallback<string> ValueChanged { get; set; }
        [Parameter] public IReadOnlyList<FabricLakehouseColumn> Columns { get; set; }
        [Parameter] public string Label { get; set; } = "Source column";
        [Parameter] public string Class { get; set; }

        /// <summary>
        /// Supplies the autocomplete's suggestions. A null Columns yields no names, and blank or
        /// whitespace text yields every name. Otherwise it keeps the names that contain the text,
        /// ignoring case, so "id" matches "CustomerID". The work is synchronous, so the result is
        /// wrapped with Task.FromResult and ct is not consulted.
        /// </summary>
        private Task<IEnumerable<string>> SearchAsync(string text, CancellationToken ct)
        {
            var names = (Columns ?? Array.Empty<FabricLakehouseColumn>()).Select(c => c.Name);
            if (!string.IsNullOrWhiteSpace(text))
                names = names.Where(n => n.Contains(text, StringComparison.OrdinalIgnoreCase));
            return Task.FromResult(names);
        }

        /// <summary>
        /// Finds the first column whose name matches exactly, with case counting. It returns an
        /// empty string when Columns is null, when no name matches or when the match has no
        /// DataType, so the type label renders empty rather than failing.
        /// </summary>
        private string TypeOf(string name) => Columns?.FirstOrDefault(c => c.Name == name)?.DataType ?? "";

        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder builder)
        {
            var list = Columns;
            // A null list and an empty list both fall through to the plain text field.
            if (list != null && list.Count > 0)
            {
                // Searchable dropdown: free text OR pick a discovered
                // column (with its type).
                builder.OpenComponent<MudAutocomplete<string>>(0);
                builder.AddComponentParameter(1, nameof(MudAutocomplete<string>.Value), Value);
                builder.AddComponentParameter(2, nameof(MudAutocomplete<string>.ValueChanged),
                    EventCallback.Factory.Create<string>(this, ValueChanged));
                builder.AddComponentParameter(3, nameof(MudAutocomplete<string>.SearchFunc),
                    (Func<string, CancellationToken, Task<IEnumerable<string>>>)SearchAsync);
                builder.AddComponentParameter(4, nameof(MudAutocomplete<string>.Label), Label);
                builder.AddComponentParameter(5, nameof(MudAutocomplete<string>.Margin), Margin.Dense);
                builder.AddComponentParameter(6, nameof(MudAutocomplete<string>.Variant), Variant.Outlined);
                builder.AddComponentParameter(7, nameof(MudAutocomplete<string>.Dense), true);
                // CoerceValue lets typed text that matches no suggestion still become the Value,
                // which is what allows free text. ResetValueOnEmptyText clears the Value when the
                // text is erased.
                builder.AddComponentParameter(8, nameof(MudAutocomplete<string>.CoerceValue), true);
                builder.AddComponentParameter(9, nameof(MudAutocomplete<string>.CoerceText), false);
                builder.AddComponentParameter(10, nameof(MudAutocomplete<string>.ResetValueOnEmptyText), true);
                // Caps the dropdown at 50 entries, while SearchAsync itself returns every match.
                builder.AddComponentParameter(11, nameof(MudAutocomplete<string>.MaxItems), (int?)50);
                builder.AddComponentParameter(12, nameof(MudAutocomplete<string>.Class), Class);
                // Each suggestion renders as two spans, the name and its type from TypeOf, with
                // the type styled by the fabric-col-type rule below. Sequence numbers inside this
                // template belong to the template's own builder.
                builder.AddComponentParameter(13, nameof(MudAutocomplete<string>.ItemTemplate),
                    (RenderFragment<string>)((name) => itemBuilder =>
                    {
                        itemBuilder.OpenElement(14, "span");
                        itemBuilder.AddContent(15, name);
                        itemBuilder.CloseElement();
                        itemBuilder.OpenElement(16, "span");
                        itemBuilder.AddAttribute(17, "class", "fabric-col-type");
                        itemBuilder.AddContent(18, TypeOf(name));
                        itemBuilder.CloseElement();
                    }));
                builder.CloseComponent();
            }
            else
            {
                // Not discovered yet: a plain text field.
                builder.OpenComponent<MudTextField<string>>(19);
                builder.AddComponentParameter(20, nameof(MudTextField<string>.Value), Value);
                builder.AddComponentParameter(21, nameof(MudTextField<string>.ValueChanged),
                    EventCallback.Factory.Create<string>(this, ValueChanged));
                builder.AddComponentParameter(22, nameof(MudTextField<string>.Label), Label);
                // Immediate raises ValueChanged on each keystroke instead of waiting for blur.
                builder.AddComponentParameter(23, nameof(MudTextField<string>.Immediate), true);
                builder.AddComponentParameter(24, nameof(MudTextField<string>.Margin), Margin.Dense);
                builder.AddComponentParameter(25, nameof(MudTextField<string>.Variant), Variant.Outlined);
                builder.AddComponentParameter(26, nameof(MudTextField<string>.Class), Class);
                builder.CloseComponent();
            }

            // Emitted after both branches, so the type styling is present whenever the
            // autocomplete renders.
            builder.AddMarkupContent(27, "<style>\r\n    .fabric-col-type {\r\n        opacity: 0.6;\r\n        font-size: 0.75rem;\r\n        margin-left: 6px;\r\n    }\r\n</style>");
        }
    }
}
