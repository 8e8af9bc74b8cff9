#pragma warning disable 1591

namespace __Blazor.AldaNo.UI.Components.Dialogs.ResetCredentialsDialog
{
    #line default
    using global::System;
    using global::System.Collections.Generic;
    using global::System.Linq;
    using global::System.Threading.Tasks;
    using global::Microsoft.AspNetCore.Components;
    #line default
    internal static partial class TypeInference
    {
        public static void CreateMudCheckBox_0<T>(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder, int seq, int __seq0, bool __arg0, int __seq1, global::MudBlazor.Color __arg1, int __seq2, bool __arg2, int __seq3, string __arg3, int __seq4, string __arg4, int __seq5, T __arg5, int __seq6, global::Microsoft.AspNetCore.Components.EventCallback<T> __arg6)
        {
            __builder.OpenComponent<global::MudBlazor.MudCheckBox<T>>(seq);
            __builder.AddComponentParameter(__seq0, "Dense", __arg0);
            __builder.AddComponentParameter(__seq1, "Color", __arg1);
            __builder.AddComponentParameter(__seq2, "Disabled", __arg2);
            __builder.AddComponentParameter(__seq3, "Class", __arg3);
            __builder.AddComponentParameter(__seq4, "Label", __arg4);
            __builder.AddComponentParameter(__seq5, "Value", __arg5);
            __builder.AddComponentParameter(__seq6, "ValueChanged", __arg6);
            __builder.CloseComponent();
        }
    }
}
#pragma warning restore 1591
