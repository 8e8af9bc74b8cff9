using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using AldaNo.Core.Helpers;
using AldaNo.Core.Models;

namespace AldaNo.UI.Components.Dialogs;

/// <summary>
/// An inline notice shown in a connection dialog when the pasted address
/// points at a different kind of item than the type the dialog is set to.
/// Renders nothing when there is no mismatch. <see cref="OnSwitch"/> fires
/// with the type the URL actually points at.
/// </summary>
public class WorkspaceTypeMismatchAlert : ComponentBase
{
    /// <summary>The type the dialog is currently set to.</summary>
    [Parameter] public WorkspaceType Type { get; set; }

    /// <summary>The pasted address being checked.</summary>
    [Parameter] public string? Url { get; set; }

    /// <summary>Fires with the type the URL actually points at.</summary>
    [Parameter] public EventCallback<WorkspaceType> OnSwitch { get; set; }

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder builder)
    {
        // Mismatch returns null when the URL's type agrees with Type, and in that case the
        // component renders nothing at all. The pattern only binds a non-null value, so expected
        // is always a real type inside this block.
        if (WorkspaceUrlType.Mismatch(Type, Url) is { } expected)
        {
            // Sequence numbers must stay fixed per source position so the renderer can diff the
            // output. Don't renumber them or compute them at runtime.
            builder.OpenComponent<MudAlert>(0);
            builder.AddComponentParameter(1, "Severity", Severity.Warning);
            builder.AddComponentParameter(2, "Dense", true);
            builder.AddComponentParameter(3, "Class", "mt-3");
            // The child fragment captures expected from this render. A click therefore switches to
            // the type computed when the alert was last drawn, not to a value read again from Url.
            builder.AddAttribute(4, "ChildContent", (RenderFragment)(alert =>
            {
                alert.OpenElement(5, "div");
                alert.AddAttribute(6, "class", "d-flex align-center justify-space-between gap-3");

                alert.OpenElement(7, "span");
                alert.AddContent(8, "This address is for ");
                alert.AddContent(9, WorkspaceUrlType.DisplayName(expected));
                alert.AddContent(10, ", not ");
                alert.AddContent(11, WorkspaceUrlType.DisplayName(Type));
                alert.AddContent(12, ".");
                alert.CloseElement();

                alert.AddMarkupContent(13, "\r\n            ");

                alert.OpenComponent<MudButton>(14);
                alert.AddComponentParameter(15, "Size", Size.Small);
                alert.AddComponentParameter(16, "Variant", Variant.Filled);
                alert.AddComponentParameter(17, "Color", Color.Warning);
                alert.AddComponentParameter(18, "OnClick",
                    EventCallback.Factory.Create<MouseEventArgs>(this, () => OnSwitch.InvokeAsync(expected)));
                alert.AddAttribute(19, "ChildContent", (RenderFragment)(button => button.AddContent(20, "Switch Type")));
                alert.CloseComponent();

                alert.CloseElement();
            }));
            builder.CloseComponent();
        }
    }
}
