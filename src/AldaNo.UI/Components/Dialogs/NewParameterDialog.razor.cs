/*
 * A MudBlazor dialog that collects a name, a numeric data type and a minimum, maximum and
 * increment for a new what-if parameter, building its markup in code with RenderTreeBuilder.
 * BuildRenderTree hands three render fragments (title, form and actions) to MudDialog. The form
 * writes each edit back into the private fields through ValueChanged callbacks, and every
 * re-render recomputes RangeError from those fields. The Create button and Confirm both check the
 * same name and range conditions. Confirm closes the dialog with a ParameterSpec as its result,
 * and Cancel closes it through the dialog instance's Cancel.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using AldaNo.Core.Helpers;

namespace AldaNo.UI.Components.Dialogs;

public class NewParameterDialog : ComponentBase
{
    /// <summary>
    /// Emitted as raw markup after the dialog component; the rules only reach elements that carry
    /// the new-parameter-form and range-row classes set in RenderForm.
    /// </summary>
    private const string Styles = """
        <style>
            .new-parameter-form {
                min-width: 420px;
                padding: 4px 0;
                display: flex;
                flex-direction: column;
                gap: 8px;
            }
            .new-parameter-form .range-row {
                display: flex;
                gap: 8px;
            }
            .new-parameter-form .range-row > * {
                flex: 1;
            }
        </style>
        """;

    /// <summary>
    /// The array order sets the order of the select items, and each Label is the text shown for its
    /// enum value.
    /// </summary>
    private static readonly (WhatIfParameterBuilder.NumericDataType Value, string Label)[] DataTypeOptions =
    {
        (WhatIfParameterBuilder.NumericDataType.WholeNumber, "Whole number"),
        (WhatIfParameterBuilder.NumericDataType.DecimalNumber, "Decimal number"),
        (WhatIfParameterBuilder.NumericDataType.FixedDecimalNumber, "Fixed decimal number"),
    };

    /// <summary>
    /// Cancel and Confirm call into this instance, so they depend on it having been cascaded in.
    /// </summary>
    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = null!;

    /// <summary>
    /// With these defaults (name "Parameter", 0 to 10, step 1, whole number), RangeError is null
    /// and Create starts enabled.
    /// </summary>
    private string _name = "Parameter";
    private decimal _minimum;
    private decimal _maximum = 10;
    private decimal _increment = 1;
    private WhatIfParameterBuilder.NumericDataType _dataType = WhatIfParameterBuilder.NumericDataType.WholeNumber;

    /// <summary>
    /// The checks run in order and only the first failing message is returned; for example, minimum
    /// 5 with maximum 3 reports the maximum message even if the increment is also invalid. For a
    /// whole number, an increment of 0.5 passes the second check, but Truncate(0.5) is 0, so the
    /// third message is returned.
    /// </summary>
    private string? RangeError =>
        _maximum < _minimum ? "Maximum must be greater than or equal to Minimum."
        : _increment <= 0 ? "Increment must be greater than zero."
        : _dataType == WhatIfParameterBuilder.NumericDataType.WholeNumber && decimal.Truncate(_increment) <= 0 ? "Increment must be at least one for a whole-number parameter."
        : null;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are fixed per call site so the renderer can match frames between
        // renders.
        builder.OpenComponent<MudBlazor.MudDialog>(0);
        builder.AddAttribute(1, "TitleContent", (RenderFragment)RenderTitle);
        builder.AddAttribute(2, "DialogContent", (RenderFragment)RenderForm);
        builder.AddAttribute(3, "DialogActions", (RenderFragment)RenderActions);
        builder.CloseComponent();
        builder.AddMarkupContent(4, Styles);
    }

    private void RenderTitle(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "d-flex align-center gap-2");
        builder.AddMarkupContent(2, "<span>New Parameter</span>");
        builder.OpenComponent<MaturityBadge>(3);
        builder.AddComponentParameter(4, "Level", "Preview");
        builder.CloseComponent();
        builder.CloseElement();
    }

    private void RenderForm(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "new-parameter-form");

        builder.OpenComponent<MudTextField<string>>(2);
        builder.AddComponentParameter(3, "Label", "Name");
        builder.AddComponentParameter(4, "Variant", Variant.Outlined);
        builder.AddComponentParameter(5, "Margin", Margin.Dense);
        builder.AddComponentParameter(6, "AutoFocus", true);
        // Immediate makes ValueChanged fire as the user types, so the Create button's Disabled
        // state follows the name without waiting for blur.
        builder.AddComponentParameter(7, "Immediate", true);
        builder.AddComponentParameter(8, "Value", _name);
        builder.AddComponentParameter(9, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _name = value));
        builder.CloseComponent();

        builder.OpenComponent<MudSelect<WhatIfParameterBuilder.NumericDataType>>(10);
        builder.AddComponentParameter(11, "Label", "Data type");
        builder.AddComponentParameter(12, "Variant", Variant.Outlined);
        builder.AddComponentParameter(13, "Margin", Margin.Dense);
        builder.AddComponentParameter(14, "Value", _dataType);
        builder.AddComponentParameter(15, "ValueChanged",
            EventCallback.Factory.Create<WhatIfParameterBuilder.NumericDataType>(this, value => _dataType = value));
        builder.AddAttribute(16, "ChildContent", (RenderFragment)RenderDataTypeItems);
        builder.CloseComponent();

        builder.OpenElement(17, "div");
        builder.AddAttribute(18, "class", "range-row");
        // Each call gets its own outer sequence number; RenderNumericField wraps its frames in a
        // region, so its inner numbers 0 to 6 do not clash with this method's.
        RenderNumericField(builder, 19, "Minimum", _minimum, value => _minimum = value);
        RenderNumericField(builder, 20, "Maximum", _maximum, value => _maximum = value);
        builder.CloseElement();

        // Only the increment field gets a lower bound of 0; a value of 0 is still rejected by
        // RangeError.
        RenderNumericField(builder, 21, "Increment", _increment, value => _increment = value, 0m);

        // The message is read once and kept in a local, which the ChildContent lambda below then
        // captures.
        var rangeError = RangeError;
        if (rangeError is not null)
        {
            builder.OpenComponent<MudText>(22);
            builder.AddComponentParameter(23, "Typo", Typo.caption);
            builder.AddComponentParameter(24, "Color", Color.Error);
            builder.AddAttribute(25, "ChildContent", (RenderFragment)(content => content.AddContent(0, rangeError)));
            builder.CloseComponent();
        }

        builder.CloseElement();
    }

    private static void RenderDataTypeItems(RenderTreeBuilder builder)
    {
        // Every item reuses sequence numbers 0 to 2, and the renderer tells them apart by their
        // position in the loop.
        foreach (var option in DataTypeOptions)
        {
            builder.OpenComponent<MudSelectItem<WhatIfParameterBuilder.NumericDataType>>(0);
            builder.AddComponentParameter(1, "Value", option.Value);
            builder.AddAttribute(2, "ChildContent", (RenderFragment)(content => content.AddContent(0, option.Label)));
            builder.CloseComponent();
        }
    }

    private void RenderNumericField(RenderTreeBuilder builder, int sequence, string label, decimal value,
        Action<decimal> setValue, decimal? min = null)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudNumericField<decimal>>(0);
        builder.AddComponentParameter(1, "Label", label);
        builder.AddComponentParameter(2, "Variant", Variant.Outlined);
        builder.AddComponentParameter(3, "Margin", Margin.Dense);
        // Min is added only when a bound is given, so minimum and maximum are left unbounded.
        if (min.HasValue)
            builder.AddComponentParameter(4, "Min", min.Value);
        builder.AddComponentParameter(5, "Value", value);
        // The callback is created with this as receiver, so after setValue updates a field the
        // component re-renders and RangeError is recomputed.
        builder.AddComponentParameter(6, "ValueChanged", EventCallback.Factory.Create<decimal>(this, setValue));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    private void RenderActions(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudButton>(0);
        builder.AddComponentParameter(1, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
        builder.AddComponentParameter(2, "Variant", Variant.Outlined);
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(content => content.AddContent(0, "Cancel")));
        builder.CloseComponent();

        builder.OpenComponent<MudButton>(4);
        builder.AddComponentParameter(5, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Confirm));
        builder.AddComponentParameter(6, "Color", Color.Primary);
        builder.AddComponentParameter(7, "Variant", Variant.Filled);
        // Uses the same condition Confirm checks, so a blank name or any range error disables
        // Create.
        builder.AddComponentParameter(8, "Disabled", string.IsNullOrWhiteSpace(_name) || RangeError is not null);
        builder.AddAttribute(9, "ChildContent", (RenderFragment)(content => content.AddContent(0, "Create")));
        builder.CloseComponent();
    }

    private void Cancel() => MudDialog.Cancel();

    /// <summary>
    /// Checks the name and range again before closing, so the dialog never returns an invalid spec
    /// even when invoked while the button's state is stale.
    /// </summary>
    private void Confirm()
    {
        if (string.IsNullOrWhiteSpace(_name) || RangeError is not null)
            return;
        // The name is trimmed here; the numeric values and data type are passed on as entered.
        MudDialog.Close(DialogResult.Ok(new ParameterSpec(_name.Trim(), _minimum, _maximum, _increment, _dataType)));
    }

    /// <summary>
    /// The value returned through DialogResult.Ok; callers read it from the dialog's result data.
    /// </summary>
    public readonly record struct ParameterSpec(
        string Name,
        decimal Minimum,
        decimal Maximum,
        decimal Increment,
        WhatIfParameterBuilder.NumericDataType DataType);
}
