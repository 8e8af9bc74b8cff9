/*
 * Renders a side drawer for creating, editing or deleting one relationship of the session's open
 * tabular model. When the IsOpen parameter turns true, the incoming parameters are copied into
 * private working fields and the table and column names are loaded from the model. The controls
 * edit only those fields. Save validates them, builds a RelationshipDefinition and passes it to
 * the model service, while Delete removes the relationship from the model after a confirmation
 * box. Both success paths mark the session dirty, close the drawer, report false through
 * IsOpenChanged and raise OnSaved or OnDeleted; Cancel and the close icon raise OnCancelled.
 */
#pragma warning disable 1591

#pragma warning disable 219
#pragma warning restore 168
namespace AldaNo.UI.Components.Diagram
{
    #line default
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Components;
    #line default
    using Microsoft.AspNetCore.Components.Rendering;
    using Microsoft.AspNetCore.Components.Web;
    using Microsoft.AspNetCore.Components.Forms;
    #line 4 "D:\TabularEditor.Format.new\src\AldaNo.UI\AldaNo.UI\Components\Diagram\RelationshipEditor.razor"
    using MudBlazor;

    #line default
    #line 5 "D:\TabularEditor.Format.new\src\AldaNo.UI\AldaNo.UI\Components\Diagram\RelationshipEditor.razor"
    using AldaNo.Core.Services;

    #line default
    #line 6 "D:\TabularEditor.Format.new\src\AldaNo.UI\AldaNo.UI\Components\Diagram\RelationshipEditor.razor"
    using AldaNo.Core.Services.Interfaces;

    #line default
    #line 7 "D:\TabularEditor.Format.new\src\AldaNo.UI\AldaNo.UI\Components\Diagram\RelationshipEditor.razor"
    using AldaNo.UI.Services;

    #line default
    #line 8 "D:\TabularEditor.Format.new\src\AldaNo.UI\AldaNo.UI\Components\Diagram\RelationshipEditor.razor"
    using Microsoft.AnalysisServices.Tabular;

    #line default
    #line 9 "D:\TabularEditor.Format.new\src\AldaNo.UI\AldaNo.UI\Components\Diagram\RelationshipEditor.razor"
    using AldaNo.Core.Helpers;

    #line default
    /// <summary>
    /// A Blazor component whose markup reads the working fields (the _local endpoints,
    /// _cardinality, _crossFilter and _isActive) and whose handlers write them. Nothing reaches the
    /// model until Save or DeleteRelationship runs, so closing the drawer any other way leaves the
    /// model exactly as it was.
    /// </summary>
    public class RelationshipEditor : ComponentBase
    {
        #pragma warning disable 1998
        /// <summary>
        /// Builds the drawer's markup on every render. The integer passed to each builder call is a
        /// sequence number that Blazor's diffing uses to match output between renders, so each must
        /// stay fixed for its position. Conditional blocks such as the conflict warning, the error
        /// alert, the Delete button and the spinner keep their own numbers whether or not they
        /// appear. OtherActiveRelationship is read several times per render, and each read asks
        /// RelationshipRules again.
        /// </summary>
        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            // A temporary MudDrawer anchored at the end edge and 420px wide. Its Open value comes
            // from the private _isOpen rather than from the IsOpen parameter, so Close, Save and
            // DeleteRelationship can hide it at once, before the parent has re-rendered with its
            // own value.
            __builder.OpenComponent<global::MudBlazor.MudDrawer>(0);
            __builder.AddComponentParameter(1, "Anchor", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Anchor>(
#nullable restore
#line 2 "D:\TabularEditor.Format.new\src\AldaNo.UI\AldaNo.UI\Components\Diagram\RelationshipEditor.razor"
              Anchor.End

#line default
#line hidden
#nullable disable
            ));
            __builder.AddComponentParameter(2, "Width", "420px");
            __builder.AddComponentParameter(3, "Elevation", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Int32>(
#nullable restore
#line 4 "D:\TabularEditor.Format.new\src\AldaNo.UI\AldaNo.UI\Components\Diagram\RelationshipEditor.razor"
              1

#line default
#line hidden
#nullable disable
            ));
            __builder.AddComponentParameter(4, "Variant", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.DrawerVariant>(
#nullable restore
#line 5 "D:\TabularEditor.Format.new\src\AldaNo.UI\AldaNo.UI\Components\Diagram\RelationshipEditor.razor"
              DrawerVariant.Temporary

#line default
#line hidden
#nullable disable
            ));
            // OnParametersSet overwrites _isOpen with IsOpen every time the parent passes
            // parameters. The parent is therefore expected to store the false it receives through
            // IsOpenChanged. If it keeps passing true, the drawer shows again on the parent's next
            // render.
            __builder.AddComponentParameter(5, "Open", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Boolean>(
#nullable restore
#line 6 "D:\TabularEditor.Format.new\src\AldaNo.UI\AldaNo.UI\Components\Diagram\RelationshipEditor.razor"
              _isOpen

#line default
#line hidden
#nullable disable
            ));
            // When the drawer closes itself, Close runs, so IsOpenChanged and OnCancelled are
            // raised the same way as for the Cancel button.
            __builder.AddComponentParameter(6, "OpenChanged", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<System.Boolean>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<System.Boolean>(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, async __value => { if (__value) _isOpen = true; else await Close(); }, 
#nullable restore
#line 7 "D:\TabularEditor.Format.new\src\AldaNo.UI\AldaNo.UI\Components\Diagram\RelationshipEditor.razor"
                   _isOpen

#line default
#line hidden
#nullable disable
            ))));
            __builder.AddAttribute(7, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
                __builder2.OpenComponent<global::MudBlazor.MudDrawerHeader>(8);
                __builder2.AddAttribute(9, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                    __builder3.OpenElement(10, "div");
                    __builder3.AddAttribute(11, "class", "drawer-header");
                    __builder3.OpenComponent<global::MudBlazor.MudText>(12);
                    __builder3.AddComponentParameter(13, "Typo", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Typo>(
#nullable restore
#line 11 "D:\TabularEditor.Format.new\src\AldaNo.UI\AldaNo.UI\Components\Diagram\RelationshipEditor.razor"
               Typo.subtitle2

#line default
#line hidden
#nullable disable
                    ));
                    __builder3.AddAttribute(14, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder4) => {
#nullable restore
#line 12 "D:\TabularEditor.Format.new\src\AldaNo.UI\AldaNo.UI\Components\Diagram\RelationshipEditor.razor"
               // The header title, the Save button label and whether the Delete button is shown
               // all depend on IsNewRelationship, which only the parent sets. The component never
               // changes it itself, so one instance stays in create or edit mode until the parent
               // says otherwise.
               __builder4.AddContent(15, IsNewRelationship ? "Create Relationship" : "Edit Relationship");

#line default
#line hidden
#nullable disable
                    }
                    ));
                    __builder3.CloseComponent();
                    __builder3.AddMarkupContent(16, "\r\n            ");
                    __builder3.OpenComponent<global::MudBlazor.MudIconButton>(17);
                    __builder3.AddComponentParameter(18, "Icon", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.String>(
#nullable restore
#line 15 "D:\TabularEditor.Format.new\src\AldaNo.UI\AldaNo.UI\Components\Diagram\RelationshipEditor.razor"
                  Icons.Material.Filled.Close

#line default
#line hidden
#nullable disable
                    ));
                    // The close icon and the Cancel button both call Close. Leaving either way
                    // changes nothing in the model and does not reset the working fields; they are
                    // reset instead when the drawer is next opened.
                    __builder3.AddComponentParameter(19, "OnClick", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<Microsoft.AspNetCore.Components.Web.MouseEventArgs>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, 
#nullable restore
#line 15 "D:\TabularEditor.Format.new\src\AldaNo.UI\AldaNo.UI\Components\Diagram\RelationshipEditor.razor"
                                              Close

#line default
#line hidden
#nullable disable
                    )));
                    __builder3.AddComponentParameter(20, "Size", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Size>(
#nullable restore
#line 15 "D:\TabularEditor.Format.new\src\AldaNo.UI\AldaNo.UI\Components\Diagram\RelationshipEditor.razor"
                                        Size.Small

#line default
#line hidden
#nullable disable
                    ));
                    __builder3.CloseComponent();
                    __builder3.CloseElement();
                }
                ));
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(21, "\r\n    ");
                __builder2.OpenComponent<global::MudBlazor.MudDrawerContainer>(22);
                __builder2.AddAttribute(23, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                    __builder3.OpenElement(24, "div");
                    __builder3.AddAttribute(25, "class", "relationship-editor-content");
                    __builder3.OpenComponent<global::MudBlazor.MudText>(26);
                    __builder3.AddComponentParameter(27, "Typo", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Typo>(
#nullable restore
#line 17 "D:\TabularEditor.Format.new\src\AldaNo.UI\AldaNo.UI\Components\Diagram\RelationshipEditor.razor"
                   Typo.subtitle2

#line default
#line hidden
#nullable disable
                    ));
                    __builder3.AddComponentParameter(28, "Class", "section-title");
                    __builder3.AddAttribute(29, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder4) => {
                        __builder4.AddContent(30, "From");
                    }
                    ));
                    __builder3.CloseComponent();
                    __builder3.AddMarkupContent(31, "\r\n            ");
                    __builder3.OpenElement(32, "div");
                    __builder3.AddAttribute(33, "class", "table-column-row mb-2");
                    // From table picker. Its ValueChanged goes to OnFromTableChanged instead of a
                    // plain assignment because a table change must also clear the chosen column
                    // and re-check for a conflicting active relationship.
                    __builder3.OpenComponent<global::MudBlazor.MudSelect<System.String>>(34);
                    __builder3.AddComponentParameter(35, "Value", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.String>(
#nullable restore
#line 21 "D:\TabularEditor.Format.new\src\AldaNo.UI\AldaNo.UI\Components\Diagram\RelationshipEditor.razor"
                    _localFromTable

#line default
#line hidden
#nullable disable
                    ));
                    __builder3.AddComponentParameter(36, "ValueChanged", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<System.String>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<System.String>(this, 
#nullable restore
#line 22 "D:\TabularEditor.Format.new\src\AldaNo.UI\AldaNo.UI\Components\Diagram\RelationshipEditor.razor"
                                 OnFromTableChanged

#line default
#line hidden
#nullable disable
                    )));
                    __builder3.AddComponentParameter(37, "Label", "Table");
                    __builder3.AddComponentParameter(38, "Variant", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Variant>(
#nullable restore
#line 24 "D:\TabularEditor.Format.new\src\AldaNo.UI\AldaNo.UI\Components\Diagram\RelationshipEditor.razor"
                   Variant.Outlined

#line default
#line hidden
#nullable disable
                    ));
                    __builder3.AddComponentParameter(39, "Margin", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Margin>(
#nullable restore
#line 25 "D:\TabularEditor.Format.new\src\AldaNo.UI\AldaNo.UI\Components\Diagram\RelationshipEditor.razor"
                  Margin.Dense

#line default
#line hidden
#nullable disable
                    ));
                    __builder3.AddComponentParameter(40, "Dense", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Boolean>(
#nullable restore
#line 26 "D:\TabularEditor.Format.new\src\AldaNo.UI\AldaNo.UI\Components\Diagram\RelationshipEditor.razor"
                  true

#line default
#line hidden
#nullable disable
                    ));
                    __builder3.AddAttribute(41, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder4) => {
#nullable restore
#line 27 "D:\TabularEditor.Format.new\src\AldaNo.UI\AldaNo.UI\Components\Diagram\RelationshipEditor.razor"
                     // Both table pickers list the same _availableTables, which LoadModelData
                     // fills on open. With no model loaded, the list is empty and the pickers show
                     // no options.
                     foreach (var t in _availableTables)
                    {

#line default
#line hidden
#nullable disable
                        __builder4.OpenComponent<global::MudBlazor.MudSelectItem<System.String>>(42);
                        __builder4.AddComponentParameter(43, "Value", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.String>(
#nullable restore
#line 29 "D:\TabularEditor.Format.new\src\AldaNo.UI\AldaNo.UI\Components\Diagram\RelationshipEditor.razor"
                                   t

#line default
#line hidden
#nullable disable
                        ));
                        __builder4.AddAttribute(44, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder5) => {
#nullable restore
#line 29 "D:\TabularEditor.Format.new\src\AldaNo.UI\AldaNo.UI\Components\Diagram\RelationshipEditor.razor"
                                                       __builder5.AddContent(45, t);

#line default
#line hidden
#nullable disable
                        }
                        ));
                        __builder4.CloseComponent();
#nullable restore
#line 30 "D:\TabularEditor.Format.new\src\AldaNo.UI\AldaNo.UI\Components\Diagram\RelationshipEditor.razor"
                    }

#line default
#line hidden
#nullable disable
                    }
                    ));
                    __builder3.CloseComponent();
                    __builder3.AddMarkupContent(46, "\r\n                ");
                    __builder3.OpenComponent<global::MudBlazor.MudSelect<System.String>>(47);
                    __builder3.AddComponentParameter(48, "Label", "Column");
                    __builder3.AddComponentParameter(49, "Variant", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Variant>(
#nullable restore
#line 33 "D:\TabularEditor.Format.new\src\AldaNo.UI\AldaNo.UI\Components\Diagram\RelationshipEditor.razor"
                   Variant.Outlined

#line default
#line hidden
#nullable disable
                    ));
                    __builder3.AddComponentParameter(50, "Margin", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Margin>(
#nullable restore
#line 34 "D:\TabularEditor.Format.new\src\AldaNo.UI\AldaNo.UI\Components\Diagram\RelationshipEditor.razor"
                  Margin.Dense

#line default
#line hidden
#nullable disable
                    ));
                    __builder3.AddComponentParameter(51, "Dense", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Boolean>(
#nullable restore
#line 35 "D:\TabularEditor.Format.new\src\AldaNo.UI\AldaNo.UI\Components\Diagram\RelationshipEditor.razor"
                  true

#line default
#line hidden
#nullable disable
                    ));
                    // The column picker stays disabled until a From table is chosen. For a null or
                    // empty table name, GetColumns returns an empty list, so there would be
                    // nothing to pick anyway.
                    __builder3.AddComponentParameter(52, "Disabled", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Boolean>(
#nullable restore
#line 36 "D:\TabularEditor.Format.new\src\AldaNo.UI\AldaNo.UI\Components\Diagram\RelationshipEditor.razor"
                     string.IsNullOrEmpty(_localFromTable)

#line default
#line hidden
#nullable disable
                    ));
                    __builder3.AddComponentParameter(53, "Value", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.String>(
#nullable restore
#line 37 "D:\TabularEditor.Format.new\src\AldaNo.UI\AldaNo.UI\Components\Diagram\RelationshipEditor.razor"
                    _localFromColumn

#line default
#line hidden
#nullable disable
                    ));
                    // The column is bound directly to _localFromColumn, and nothing here checks
                    // that it belongs to the chosen table. That pairing holds because
                    // OnFromTableChanged clears the column on every table change and FlipFromTo
                    // swaps each column together with its table.
                    __builder3.AddComponentParameter(54, "ValueChanged", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<System.String>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<System.String>(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => _localFromColumn = __value, 
#nullable restore
#line 38 "D:\TabularEditor.Format.new\src\AldaNo.UI\AldaNo.UI\Components\Diagram\RelationshipEditor.razor"
                                          _localFromColumn

#line default
#line hidden
#nullable disable
                    ))));
                    __builder3.AddAttribute(55, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder4) => {
#nullable restore
#line 39 "D:\TabularEditor.Format.new\src\AldaNo.UI\AldaNo.UI\Components\Diagram\RelationshipEditor.razor"
                     // Options come from the _tableColumns cache built at open. A column added to
                     // the model while the drawer is open appears only after the drawer is closed
                     // and reopened.
                     foreach (var c in GetColumns(_localFromTable))
                    {

#line default
#line hidden
#nullable disable
                        __builder4.OpenComponent<global::MudBlazor.MudSelectItem<System.String>>(56);
                        __builder4.AddComponentParameter(57, "Value", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.String>(
#nullable restore
#line 41 "D:\TabularEditor.Format.new\src\AldaNo.UI\AldaNo.UI\Components\Diagram\RelationshipEditor.razor"
                                   c

#line default
#line hidden
#nullable disable
                        ));
                        __builder4.AddAttribute(58, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder5) => {
#nullable restore
#line 41 "D:\TabularEditor.Format.new\src\AldaNo.UI\AldaNo.UI\Components\Diagram\RelationshipEditor.razor"
                                                       __builder5.AddContent(59, c);

#line default
#line hidden
#nullable disable
                        }
                        ));
                        __builder4.CloseComponent();
#nullable restore
#line 42 "D:\TabularEditor.Format.new\src\AldaNo.UI\AldaNo.UI\Components\Diagram\RelationshipEditor.razor"
                    }

#line default
#line hidden
#nullable disable
                    }
                    ));
                    __builder3.CloseComponent();
                    __builder3.CloseElement();
                    __builder3.AddMarkupContent(60, "\r\n\r\n            ");
                    __builder3.OpenElement(61, "div");
                    __builder3.AddAttribute(62, "class", "flip-row");
                    __builder3.OpenComponent<global::MudBlazor.MudButton>(63);
                    __builder3.AddComponentParameter(64, "Variant", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Variant>(
#nullable restore
#line 47 "D:\TabularEditor.Format.new\src\AldaNo.UI\AldaNo.UI\Components\Diagram\RelationshipEditor.razor"
                                   Variant.Outlined

#line default
#line hidden
#nullable disable
                    ));
                    __builder3.AddComponentParameter(65, "Size", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Size>(
#nullable restore
#line 48 "D:\TabularEditor.Format.new\src\AldaNo.UI\AldaNo.UI\Components\Diagram\RelationshipEditor.razor"
                                    Size.Small

#line default
#line hidden
#nullable disable
                    ));
                    __builder3.AddComponentParameter(66, "StartIcon", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.String>(
#nullable restore
#line 49 "D:\TabularEditor.Format.new\src\AldaNo.UI\AldaNo.UI\Components\Diagram\RelationshipEditor.razor"
                                   Icons.Material.Filled.SwapVert

#line default
#line hidden
#nullable disable
                    ));
                    // Flip swaps both table and column pairs but leaves the cardinality string as
                    // it is. So ManyToOne still puts Many on whichever table is now on the From
                    // side.
                    __builder3.AddComponentParameter(67, "OnClick", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<Microsoft.AspNetCore.Components.Web.MouseEventArgs>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, 
#nullable restore
#line 50 "D:\TabularEditor.Format.new\src\AldaNo.UI\AldaNo.UI\Components\Diagram\RelationshipEditor.razor"
                                              FlipFromTo

#line default
#line hidden
#nullable disable
                    )));
                    __builder3.AddAttribute(68, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder4) => {
                        __builder4.AddMarkupContent(69, "\r\n                    Flip From / To\r\n                ");
                    }
                    ));
                    __builder3.CloseComponent();
                    __builder3.CloseElement();
                    __builder3.AddMarkupContent(70, "\r\n\r\n            ");
                    __builder3.OpenComponent<global::MudBlazor.MudText>(71);
                    __builder3.AddComponentParameter(72, "Typo", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Typo>(
#nullable restore
#line 55 "D:\TabularEditor.Format.new\src\AldaNo.UI\AldaNo.UI\Components\Diagram\RelationshipEditor.razor"
                   Typo.subtitle2

#line default
#line hidden
#nullable disable
                    ));
                    __builder3.AddComponentParameter(73, "Class", "section-title mt-3");
                    __builder3.AddAttribute(74, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder4) => {
                        __builder4.AddContent(75, "To");
                    }
                    ));
                    __builder3.CloseComponent();
                    __builder3.AddMarkupContent(76, "\r\n            ");
                    __builder3.OpenElement(77, "div");
                    __builder3.AddAttribute(78, "class", "table-column-row mb-4");
                    __builder3.OpenComponent<global::MudBlazor.MudSelect<System.String>>(79);
                    __builder3.AddComponentParameter(80, "Value", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.String>(
#nullable restore
#line 57 "D:\TabularEditor.Format.new\src\AldaNo.UI\AldaNo.UI\Components\Diagram\RelationshipEditor.razor"
                    _localToTable

#line default
#line hidden
#nullable disable
                    ));
                    // Mirrors the From picker. OnToTableChanged clears _localToColumn and may
                    // force the relationship inactive when the new table pair already has an
                    // active relationship.
                    __builder3.AddComponentParameter(81, "ValueChanged", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<System.String>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<System.String>(this, 
#nullable restore
#line 58 "D:\TabularEditor.Format.new\src\AldaNo.UI\AldaNo.UI\Components\Diagram\RelationshipEditor.razor"
                               OnToTableChanged

#line default
#line hidden
#nullable disable
                    )));
                    __builder3.AddComponentParameter(82, "Label", "Table");
                    __builder3.AddComponentParameter(83, "Variant", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Variant>(
#nullable restore
#line 60 "D:\TabularEditor.Format.new\src\AldaNo.UI\AldaNo.UI\Components\Diagram\RelationshipEditor.razor"
                   Variant.Outlined

#line default
#line hidden
#nullable disable
                    ));
                    __builder3.AddComponentParameter(84, "Margin", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Margin>(
#nullable restore
#line 61 "D:\TabularEditor.Format.new\src\AldaNo.UI\AldaNo.UI\Components\Diagram\RelationshipEditor.razor"
                  Margin.Dense

#line default
#line hidden
#nullable disable
                    ));
                    __builder3.AddComponentParameter(85, "Dense", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Boolean>(
#nullable restore
#line 62 "D:\TabularEditor.Format.new\src\AldaNo.UI\AldaNo.UI\Components\Diagram\RelationshipEditor.razor"
                  true

#line default
#line hidden
#nullable disable
                    ));
                    __builder3.AddAttribute(86, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder4) => {
#nullable restore
#line 63 "D:\TabularEditor.Format.new\src\AldaNo.UI\AldaNo.UI\Components\Diagram\RelationshipEditor.razor"
                     foreach (var t in _availableTables)
                    {

#line default
#line hidden
#nullable disable
                        __builder4.OpenComponent<global::MudBlazor.MudSelectItem<System.String>>(87);
                        __builder4.AddComponentParameter(88, "Value", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.String>(
#nullable restore
#line 65 "D:\TabularEditor.Format.new\src\AldaNo.UI\AldaNo.UI\Components\Diagram\RelationshipEditor.razor"
                                   t

#line default
#line hidden
#nullable disable
                        ));
                        __builder4.AddAttribute(89, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder5) => {
#nullable restore
#line 65 "D:\TabularEditor.Format.new\src\AldaNo.UI\AldaNo.UI\Components\Diagram\RelationshipEditor.razor"
                                                       __builder5.AddContent(90, t);

#line default
#line hidden
#nullable disable
                        }
                        ));
                        __builder4.CloseComponent();
#nullable restore
#line 66 "D:\TabularEditor.Format.new\src\AldaNo.UI\AldaNo.UI\Components\Diagram\RelationshipEditor.razor"
                    }

#line default
#line hidden
#nullable disable
                    }
                    ));
                    __builder3.CloseComponent();
                    __builder3.AddMarkupContent(91, "\r\n                ");
                    __builder3.OpenComponent<global::MudBlazor.MudSelect<System.String>>(92);
                    __builder3.AddComponentParameter(93, "Label", "Column");
                    __builder3.AddComponentParameter(94, "Variant", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Variant>(
#nullable restore
#line 69 "D:\TabularEditor.Format.new\src\AldaNo.UI\AldaNo.UI\Components\Diagram\RelationshipEditor.razor"
                   Variant.Outlined

#line default
#line hidden
#nullable disable
                    ));
                    __builder3.AddComponentParameter(95, "Margin", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Margin>(
#nullable restore
#line 70 "D:\TabularEditor.Format.new\src\AldaNo.UI\AldaNo.UI\Components\Diagram\RelationshipEditor.razor"
                  Margin.Dense

#line default
#line hidden
#nullable disable
                    ));
                    __builder3.AddComponentParameter(96, "Dense", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Boolean>(
#nullable restore
#line 71 "D:\TabularEditor.Format.new\src\AldaNo.UI\AldaNo.UI\Components\Diagram\RelationshipEditor.razor"
                  true

#line default
#line hidden
#nullable disable
                    ));
                    // Disabled until a To table is chosen, for the same reason as the From column
                    // picker.
                    __builder3.AddComponentParameter(97, "Disabled", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Boolean>(
#nullable restore
#line 72 "D:\TabularEditor.Format.new\src\AldaNo.UI\AldaNo.UI\Components\Diagram\RelationshipEditor.razor"
                     string.IsNullOrEmpty(_localToTable)

#line default
#line hidden
#nullable disable
                    ));
                    __builder3.AddComponentParameter(98, "Value", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.String>(
#nullable restore
#line 73 "D:\TabularEditor.Format.new\src\AldaNo.UI\AldaNo.UI\Components\Diagram\RelationshipEditor.razor"
                    _localToColumn

#line default
#line hidden
#nullable disable
                    ));
                    // Bound directly like the From column. OnToTableChanged and FlipFromTo keep it
                    // consistent with _localToTable.
                    __builder3.AddComponentParameter(99, "ValueChanged", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<System.String>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<System.String>(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => _localToColumn = __value, 
#nullable restore
#line 74 "D:\TabularEditor.Format.new\src\AldaNo.UI\AldaNo.UI\Components\Diagram\RelationshipEditor.razor"
                                        _localToColumn

#line default
#line hidden
#nullable disable
                    ))));
                    __builder3.AddAttribute(100, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder4) => {
#nullable restore
#line 75 "D:\TabularEditor.Format.new\src\AldaNo.UI\AldaNo.UI\Components\Diagram\RelationshipEditor.razor"
                     foreach (var c in GetColumns(_localToTable))
                    {

#line default
#line hidden
#nullable disable
                        __builder4.OpenComponent<global::MudBlazor.MudSelectItem<System.String>>(101);
                        __builder4.AddComponentParameter(102, "Value", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.String>(
#nullable restore
#line 77 "D:\TabularEditor.Format.new\src\AldaNo.UI\AldaNo.UI\Components\Diagram\RelationshipEditor.razor"
                                   c

#line default
#line hidden
#nullable disable
                        ));
                        __builder4.AddAttribute(103, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder5) => {
#nullable restore
#line 77 "D:\TabularEditor.Format.new\src\AldaNo.UI\AldaNo.UI\Components\Diagram\RelationshipEditor.razor"
                                                       __builder5.AddContent(104, c);

#line default
#line hidden
#nullable disable
                        }
                        ));
                        __builder4.CloseComponent();
#nullable restore
#line 78 "D:\TabularEditor.Format.new\src\AldaNo.UI\AldaNo.UI\Components\Diagram\RelationshipEditor.razor"
                    }

#line default
#line hidden
#nullable disable
                    }
                    ));
                    __builder3.CloseComponent();
                    __builder3.CloseElement();
                    __builder3.AddMarkupContent(105, "\r\n\r\n            ");
                    __builder3.OpenComponent<global::MudBlazor.MudText>(106);
                    __builder3.AddComponentParameter(107, "Typo", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Typo>(
#nullable restore
#line 82 "D:\TabularEditor.Format.new\src\AldaNo.UI\AldaNo.UI\Components\Diagram\RelationshipEditor.razor"
                   Typo.subtitle2

#line default
#line hidden
#nullable disable
                    ));
                    __builder3.AddComponentParameter(108, "Class", "section-title");
                    __builder3.AddAttribute(109, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder4) => {
                        __builder4.AddContent(110, "Cardinality");
                    }
                    ));
                    __builder3.CloseComponent();
                    __builder3.AddMarkupContent(111, "\r\n            ");
                    // The radio group offers three string values, and Save turns the chosen string
                    // into end cardinalities through GetFromCardinality and GetToCardinality. A
                    // value not among the radios, such as one passed in through
                    // InitialCardinality, leaves no radio selected but is still mapped when
                    // saving; the one exception is OneToMany, which Save refuses.
                    __builder3.OpenComponent<global::MudBlazor.MudRadioGroup<System.String>>(112);
                    __builder3.AddAttribute(113, "Class", "mb-1");
                    __builder3.AddComponentParameter(114, "Value", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.String>(
#nullable restore
#line 84 "D:\TabularEditor.Format.new\src\AldaNo.UI\AldaNo.UI\Components\Diagram\RelationshipEditor.razor"
                    _cardinality

#line default
#line hidden
#nullable disable
                    ));
                    __builder3.AddComponentParameter(115, "ValueChanged", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<System.String>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<System.String>(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => _cardinality = __value, 
#nullable restore
#line 85 "D:\TabularEditor.Format.new\src\AldaNo.UI\AldaNo.UI\Components\Diagram\RelationshipEditor.razor"
                                      _cardinality

#line default
#line hidden
#nullable disable
                    ))));
                    __builder3.AddComponentParameter(116, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder4) => {
                        __builder4.OpenComponent<global::MudBlazor.MudRadio<System.String>>(117);
                        __builder4.AddComponentParameter(118, "Value", "ManyToOne");
                        __builder4.AddComponentParameter(119, "Color", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Color>(
#nullable restore
#line 87 "D:\TabularEditor.Format.new\src\AldaNo.UI\AldaNo.UI\Components\Diagram\RelationshipEditor.razor"
                                      Color.Primary

#line default
#line hidden
#nullable disable
                        ));
                        __builder4.AddAttribute(120, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder5) => {
                            __builder5.AddContent(121, "Many to One (*:1)");
                        }
                        ));
                        __builder4.CloseComponent();
                        __builder4.AddMarkupContent(122, "\r\n                ");
                        __builder4.OpenComponent<global::MudBlazor.MudRadio<System.String>>(123);
                        __builder4.AddComponentParameter(124, "Value", "OneToOne");
                        __builder4.AddComponentParameter(125, "Color", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Color>(
#nullable restore
#line 88 "D:\TabularEditor.Format.new\src\AldaNo.UI\AldaNo.UI\Components\Diagram\RelationshipEditor.razor"
                                      Color.Primary

#line default
#line hidden
#nullable disable
                        ));
                        __builder4.AddAttribute(126, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder5) => {
                            __builder5.AddContent(127, "One to One (1:1)");
                        }
                        ));
                        __builder4.CloseComponent();
                        __builder4.AddMarkupContent(128, "\r\n                ");
                        __builder4.OpenComponent<global::MudBlazor.MudRadio<System.String>>(129);
                        __builder4.AddComponentParameter(130, "Value", "ManyToMany");
                        __builder4.AddComponentParameter(131, "Color", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Color>(
#nullable restore
#line 89 "D:\TabularEditor.Format.new\src\AldaNo.UI\AldaNo.UI\Components\Diagram\RelationshipEditor.razor"
                                      Color.Primary

#line default
#line hidden
#nullable disable
                        ));
                        __builder4.AddAttribute(132, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder5) => {
                            __builder5.AddContent(133, "Many to Many (*:*)");
                        }
                        ));
                        __builder4.CloseComponent();
                    }
                    ));
                    __builder3.CloseComponent();
                    __builder3.AddMarkupContent(134, "\r\n            ");
                    __builder3.OpenComponent<global::MudBlazor.MudText>(135);
                    __builder3.AddComponentParameter(136, "Typo", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Typo>(
#nullable restore
#line 91 "D:\TabularEditor.Format.new\src\AldaNo.UI\AldaNo.UI\Components\Diagram\RelationshipEditor.razor"
                   Typo.caption

#line default
#line hidden
#nullable disable
                    ));
                    __builder3.AddComponentParameter(137, "Class", "cardinality-note");
                    __builder3.AddAttribute(138, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder4) => {
                        __builder4.AddMarkupContent(139, "\r\n                The From side must always be Many unless creating a 1:1 relationship.\r\n            ");
                    }
                    ));
                    __builder3.CloseComponent();
                    __builder3.AddMarkupContent(140, "\r\n\r\n            ");
                    __builder3.OpenComponent<global::MudBlazor.MudText>(141);
                    __builder3.AddComponentParameter(142, "Typo", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Typo>(
#nullable restore
#line 98 "D:\TabularEditor.Format.new\src\AldaNo.UI\AldaNo.UI\Components\Diagram\RelationshipEditor.razor"
                   Typo.subtitle2

#line default
#line hidden
#nullable disable
                    ));
                    __builder3.AddComponentParameter(143, "Class", "section-title");
                    __builder3.AddAttribute(144, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder4) => {
                        __builder4.AddContent(145, "Cross-filter Direction");
                    }
                    ));
                    __builder3.CloseComponent();
                    __builder3.AddMarkupContent(146, "\r\n            ");
                    // Cross-filter direction is held as a string. Save maps "Both" to
                    // BothDirections and any other value, including null, to OneDirection.
                    __builder3.OpenComponent<global::MudBlazor.MudRadioGroup<System.String>>(147);
                    __builder3.AddAttribute(148, "Class", "mb-4");
                    __builder3.AddComponentParameter(149, "Value", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.String>(
#nullable restore
#line 100 "D:\TabularEditor.Format.new\src\AldaNo.UI\AldaNo.UI\Components\Diagram\RelationshipEditor.razor"
                    _crossFilter

#line default
#line hidden
#nullable disable
                    ));
                    __builder3.AddComponentParameter(150, "ValueChanged", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<System.String>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<System.String>(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => _crossFilter = __value, 
#nullable restore
#line 101 "D:\TabularEditor.Format.new\src\AldaNo.UI\AldaNo.UI\Components\Diagram\RelationshipEditor.razor"
                                          _crossFilter

#line default
#line hidden
#nullable disable
                    ))));
                    __builder3.AddComponentParameter(151, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder4) => {
                        __builder4.OpenComponent<global::MudBlazor.MudRadio<System.String>>(152);
                        __builder4.AddComponentParameter(153, "Value", "Single");
                        __builder4.AddComponentParameter(154, "Color", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Color>(
#nullable restore
#line 103 "D:\TabularEditor.Format.new\src\AldaNo.UI\AldaNo.UI\Components\Diagram\RelationshipEditor.razor"
                                          Color.Primary

#line default
#line hidden
#nullable disable
                        ));
                        __builder4.AddAttribute(155, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder5) => {
                            __builder5.AddContent(156, "Single");
                        }
                        ));
                        __builder4.CloseComponent();
                        __builder4.AddMarkupContent(157, "\r\n                ");
                        __builder4.OpenComponent<global::MudBlazor.MudRadio<System.String>>(158);
                        __builder4.AddComponentParameter(159, "Value", "Both");
                        __builder4.AddComponentParameter(160, "Color", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Color>(
#nullable restore
#line 104 "D:\TabularEditor.Format.new\src\AldaNo.UI\AldaNo.UI\Components\Diagram\RelationshipEditor.razor"
                                          Color.Primary

#line default
#line hidden
#nullable disable
                        ));
                        __builder4.AddAttribute(161, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder5) => {
                            __builder5.AddContent(162, "Both (bidirectional)");
                        }
                        ));
                        __builder4.CloseComponent();
                    }
                    ));
                    __builder3.CloseComponent();
                    __builder3.AddMarkupContent(163, "\r\n\r\n            ");
                    __builder3.OpenComponent<global::MudBlazor.MudSwitch<System.Boolean>>(164);
                    __builder3.AddComponentParameter(165, "Label", "Active Relationship");
                    __builder3.AddComponentParameter(166, "Color", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Color>(
#nullable restore
#line 108 "D:\TabularEditor.Format.new\src\AldaNo.UI\AldaNo.UI\Components\Diagram\RelationshipEditor.razor"
                                  Color.Primary

#line default
#line hidden
#nullable disable
                    ));
                    // The switch is disabled while another active relationship links the same two
                    // tables, so the user cannot turn this one on. OnParametersSet and the
                    // table-change handlers have already forced _isActive to false in that case.
                    // The margin class shrinks to make room for the warning caption that follows.
                    __builder3.AddComponentParameter(167, "Disabled", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Boolean>(
#nullable restore
#line 109 "D:\TabularEditor.Format.new\src\AldaNo.UI\AldaNo.UI\Components\Diagram\RelationshipEditor.razor"
                                       OtherActiveRelationship != null

#line default
#line hidden
#nullable disable
                    ));
                    __builder3.AddComponentParameter(168, "Class", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.String>(
#nullable restore
#line 110 "D:\TabularEditor.Format.new\src\AldaNo.UI\AldaNo.UI\Components\Diagram\RelationshipEditor.razor"
                                   OtherActiveRelationship != null ? "mb-1" : "mb-4"

#line default
#line hidden
#nullable disable
                    ));
                    __builder3.AddComponentParameter(169, "Value", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Boolean>(
#nullable restore
#line 111 "D:\TabularEditor.Format.new\src\AldaNo.UI\AldaNo.UI\Components\Diagram\RelationshipEditor.razor"
                    _isActive

#line default
#line hidden
#nullable disable
                    ));
                    __builder3.AddComponentParameter(170, "ValueChanged", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<System.Boolean>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<System.Boolean>(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => _isActive = __value, 
#nullable restore
#line 112 "D:\TabularEditor.Format.new\src\AldaNo.UI\AldaNo.UI\Components\Diagram\RelationshipEditor.razor"
                                       _isActive

#line default
#line hidden
#nullable disable
                    ))));
                    __builder3.CloseComponent();
#nullable restore
#line 113 "D:\TabularEditor.Format.new\src\AldaNo.UI\AldaNo.UI\Components\Diagram\RelationshipEditor.razor"
             // Read once into a local so that the caption's test and the name it prints come from
             // the same lookup. Otherwise the content lambda would call the property again.
             var otherActive = OtherActiveRelationship;
             if (otherActive != null)
            {

#line default
#line hidden
#nullable disable
                __builder3.OpenComponent<global::MudBlazor.MudText>(171);
                __builder3.AddComponentParameter(172, "Typo", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Typo>(
#nullable restore
#line 115 "D:\TabularEditor.Format.new\src\AldaNo.UI\AldaNo.UI\Components\Diagram\RelationshipEditor.razor"
                   Typo.caption

#line default
#line hidden
#nullable disable
                ));
                __builder3.AddComponentParameter(173, "Color", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Color>(
#nullable restore
#line 115 "D:\TabularEditor.Format.new\src\AldaNo.UI\AldaNo.UI\Components\Diagram\RelationshipEditor.razor"
                                    Color.Warning

#line default
#line hidden
#nullable disable
                ));
                __builder3.AddComponentParameter(174, "Class", "mb-4 d-block");
                __builder3.AddAttribute(175, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder4) => {
                    __builder4.AddMarkupContent(176, "\r\n                    An active relationship between these tables already exists (");
#nullable restore
#line 117 "D:\TabularEditor.Format.new\src\AldaNo.UI\AldaNo.UI\Components\Diagram\RelationshipEditor.razor"
                    // Prints the Name of the relationship returned by the lookup, showing which
                    // relationship already holds the active slot between these tables.
                    __builder4.AddContent(177, otherActive.Name);

#line default
#line hidden
#nullable disable
                    __builder4.AddMarkupContent(178, ") —\r\n                    only one can be active, so this one stays inactive.\r\n                ");
                }
                ));
                __builder3.CloseComponent();
#nullable restore
#line 120 "D:\TabularEditor.Format.new\src\AldaNo.UI\AldaNo.UI\Components\Diagram\RelationshipEditor.razor"
            }

#line default
#line hidden
#nullable disable
#nullable restore
#line 121 "D:\TabularEditor.Format.new\src\AldaNo.UI\AldaNo.UI\Components\Diagram\RelationshipEditor.razor"
             // Validation and save errors set _errorMessage, and the alert shows while it is
             // non-empty. Opening the drawer, flipping From and To, and starting a save all clear
             // it.
             if (!string.IsNullOrEmpty(_errorMessage))
            {

#line default
#line hidden
#nullable disable
                __builder3.OpenComponent<global::MudBlazor.MudAlert>(179);
                __builder3.AddComponentParameter(180, "Severity", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Severity>(
#nullable restore
#line 123 "D:\TabularEditor.Format.new\src\AldaNo.UI\AldaNo.UI\Components\Diagram\RelationshipEditor.razor"
                       Severity.Error

#line default
#line hidden
#nullable disable
                ));
                __builder3.AddComponentParameter(181, "Class", "mb-4");
                __builder3.AddAttribute(182, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder4) => {
#nullable restore
#line 124 "D:\TabularEditor.Format.new\src\AldaNo.UI\AldaNo.UI\Components\Diagram\RelationshipEditor.razor"
                       __builder4.AddContent(183, _errorMessage);

#line default
#line hidden
#nullable disable
                }
                ));
                __builder3.CloseComponent();
#nullable restore
#line 125 "D:\TabularEditor.Format.new\src\AldaNo.UI\AldaNo.UI\Components\Diagram\RelationshipEditor.razor"
            }

#line default
#line hidden
#nullable disable
                    __builder3.CloseElement();
                }
                ));
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(184, "\r\n    ");
                __builder2.OpenElement(185, "div");
                __builder2.AddAttribute(186, "class", "drawer-actions");
#nullable restore
#line 131 "D:\TabularEditor.Format.new\src\AldaNo.UI\AldaNo.UI\Components\Diagram\RelationshipEditor.razor"
             // Delete is offered only when editing an existing relationship, because
             // DeleteRelationship looks the relationship up by RelationshipName. The spacer after
             // it pushes Cancel and Save to the far end of the action row.
             if (!IsNewRelationship)
            {

#line default
#line hidden
#nullable disable
                __builder2.OpenComponent<global::MudBlazor.MudButton>(187);
                __builder2.AddComponentParameter(188, "Variant", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Variant>(
#nullable restore
#line 133 "D:\TabularEditor.Format.new\src\AldaNo.UI\AldaNo.UI\Components\Diagram\RelationshipEditor.razor"
                       Variant.Outlined

#line default
#line hidden
#nullable disable
                ));
                __builder2.AddComponentParameter(189, "Color", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Color>(
#nullable restore
#line 134 "D:\TabularEditor.Format.new\src\AldaNo.UI\AldaNo.UI\Components\Diagram\RelationshipEditor.razor"
                        Color.Error

#line default
#line hidden
#nullable disable
                ));
                __builder2.AddComponentParameter(190, "StartIcon", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.String>(
#nullable restore
#line 135 "D:\TabularEditor.Format.new\src\AldaNo.UI\AldaNo.UI\Components\Diagram\RelationshipEditor.razor"
                       Icons.Material.Filled.Delete

#line default
#line hidden
#nullable disable
                ));
                __builder2.AddComponentParameter(191, "OnClick", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<Microsoft.AspNetCore.Components.Web.MouseEventArgs>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, 
#nullable restore
#line 136 "D:\TabularEditor.Format.new\src\AldaNo.UI\AldaNo.UI\Components\Diagram\RelationshipEditor.razor"
                                                  DeleteRelationship

#line default
#line hidden
#nullable disable
                )));
                __builder2.AddAttribute(192, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                    __builder3.AddMarkupContent(193, "\r\n                Delete\r\n            ");
                }
                ));
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(194, "\r\n            ");
                __builder2.OpenComponent<global::MudBlazor.MudSpacer>(195);
                __builder2.CloseComponent();
#nullable restore
#line 141 "D:\TabularEditor.Format.new\src\AldaNo.UI\AldaNo.UI\Components\Diagram\RelationshipEditor.razor"
            }

#line default
#line hidden
#nullable disable
                __builder2.OpenComponent<global::MudBlazor.MudButton>(196);
                __builder2.AddComponentParameter(197, "Variant", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Variant>(
#nullable restore
#line 143 "D:\TabularEditor.Format.new\src\AldaNo.UI\AldaNo.UI\Components\Diagram\RelationshipEditor.razor"
                   Variant.Outlined

#line default
#line hidden
#nullable disable
                ));
                __builder2.AddComponentParameter(198, "OnClick", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<Microsoft.AspNetCore.Components.Web.MouseEventArgs>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, 
#nullable restore
#line 144 "D:\TabularEditor.Format.new\src\AldaNo.UI\AldaNo.UI\Components\Diagram\RelationshipEditor.razor"
                                              Close

#line default
#line hidden
#nullable disable
                )));
                __builder2.AddAttribute(199, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                    __builder3.AddContent(200, "Cancel");
                }
                ));
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(201, "\r\n        ");
                __builder2.OpenComponent<global::MudBlazor.MudButton>(202);
                __builder2.AddComponentParameter(203, "Variant", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Variant>(
#nullable restore
#line 146 "D:\TabularEditor.Format.new\src\AldaNo.UI\AldaNo.UI\Components\Diagram\RelationshipEditor.razor"
                   Variant.Filled

#line default
#line hidden
#nullable disable
                ));
                __builder2.AddComponentParameter(204, "Color", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Color>(
#nullable restore
#line 147 "D:\TabularEditor.Format.new\src\AldaNo.UI\AldaNo.UI\Components\Diagram\RelationshipEditor.razor"
                  Color.Primary

#line default
#line hidden
#nullable disable
                ));
                __builder2.AddComponentParameter(205, "OnClick", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<Microsoft.AspNetCore.Components.Web.MouseEventArgs>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, 
#nullable restore
#line 148 "D:\TabularEditor.Format.new\src\AldaNo.UI\AldaNo.UI\Components\Diagram\RelationshipEditor.razor"
                                              Save

#line default
#line hidden
#nullable disable
                )));
                // Disabled while _isSaving is true. Save sets that flag before calling the model
                // service and clears it in its finally block, so once the disabled state has
                // rendered, a second click cannot start an overlapping save.
                __builder2.AddComponentParameter(206, "Disabled", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Boolean>(
#nullable restore
#line 149 "D:\TabularEditor.Format.new\src\AldaNo.UI\AldaNo.UI\Components\Diagram\RelationshipEditor.razor"
                        _isSaving

#line default
#line hidden
#nullable disable
                ));
                __builder2.AddAttribute(207, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
#nullable restore
#line 151 "D:\TabularEditor.Format.new\src\AldaNo.UI\AldaNo.UI\Components\Diagram\RelationshipEditor.razor"
                     // While saving, a small indeterminate spinner sits before the label. The
                     // label text itself stays Create or Save.
                     if (_isSaving)
                    {

#line default
#line hidden
#nullable disable
                        __builder3.OpenComponent<global::MudBlazor.MudProgressCircular>(208);
                        __builder3.AddComponentParameter(209, "Size", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Size>(
#nullable restore
#line 153 "D:\TabularEditor.Format.new\src\AldaNo.UI\AldaNo.UI\Components\Diagram\RelationshipEditor.razor"
                                     Size.Small

#line default
#line hidden
#nullable disable
                        ));
                        __builder3.AddComponentParameter(210, "Indeterminate", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Boolean>(
#nullable restore
#line 153 "D:\TabularEditor.Format.new\src\AldaNo.UI\AldaNo.UI\Components\Diagram\RelationshipEditor.razor"
                                                           true

#line default
#line hidden
#nullable disable
                        ));
                        __builder3.AddComponentParameter(211, "Class", "mr-2");
                        __builder3.CloseComponent();
#nullable restore
#line 154 "D:\TabularEditor.Format.new\src\AldaNo.UI\AldaNo.UI\Components\Diagram\RelationshipEditor.razor"
                    }

#line default
#line hidden
#nullable disable
#nullable restore
#line 155 "D:\TabularEditor.Format.new\src\AldaNo.UI\AldaNo.UI\Components\Diagram\RelationshipEditor.razor"
                     __builder3.AddContent(212, IsNewRelationship ? "Create" : "Save");

#line default
#line hidden
#nullable disable
                }
                ));
                __builder2.CloseComponent();
                __builder2.CloseElement();
            }
            ));
            __builder.CloseComponent();
            __builder.AddMarkupContent(213, "\r\n\r\n\r\n");
            // A plain style element rendered with the component. Its class names are not scoped,
            // so they apply to any matching element on the page while this component is in the
            // tree.
            __builder.AddMarkupContent(214, @"<style>
    .drawer-header {
        display: flex;
        align-items: center;
        justify-content: space-between;
        width: 100%;
    }

    .relationship-editor-content {
        padding: 16px;
        font-size: 0.875rem;
    }

    .section-title {
        margin-bottom: 8px;
        color: var(--mud-palette-text-secondary);
    }

    .table-column-row {
        display: grid;
        grid-template-columns: 1fr 1fr;
        gap: 8px;
    }

    .flip-row {
        display: flex;
        justify-content: center;
        margin-bottom: 4px;
    }

    .cardinality-note {
        display: block;
        margin-top: -8px;
        margin-bottom: 16px;
        color: var(--mud-palette-text-secondary);
        opacity: 0.75;
    }

    .drawer-actions {
        display: flex;
        align-items: center;
        padding: 16px;
        border-top: 1px solid var(--mud-palette-lines-default);
        gap: 8px;
    }
</style>");
        }
        #pragma warning restore 1998
#nullable restore
#line 378 "D:\TabularEditor.Format.new\src\AldaNo.UI\AldaNo.UI\Components\Diagram\RelationshipEditor.razor"
      
    /// <summary>
    /// Forms a two-way pair with IsOpenChanged: the parent sets IsOpen, and the component reports
    /// false through IsOpenChanged whenever it closes itself. Only a change of IsOpen from false to
    /// true makes OnParametersSet load data and reset the form.
    /// </summary>
    [Parameter]
    public bool IsOpen { get; set; }

    [Parameter]
    public EventCallback<bool> IsOpenChanged { get; set; }

    /// <summary>
    /// These are the starting endpoints for the form. They are read only when the drawer opens, so
    /// changing them while it is open has no effect until the next open.
    /// </summary>
    [Parameter]
    public string FromTable { get; set; }

    [Parameter]
    public string FromColumn { get; set; }

    [Parameter]
    public string ToTable { get; set; }

    [Parameter]
    public string ToColumn { get; set; }

    /// <summary>
    /// Name of the relationship being edited. It excludes that relationship from the conflict
    /// lookup, supplies its current security filtering behavior, and is the key for update and
    /// delete. The conflict lookup and Save ignore it when IsNewRelationship is true.
    /// </summary>
    [Parameter]
    public string RelationshipName { get; set; }

    [Parameter]
    public bool IsNewRelationship { get; set; }

    /// <summary>
    /// Raised after the model has changed and the drawer has closed. OnCancelled is raised only by
    /// Close, never after a save or delete.
    /// </summary>
    [Parameter]
    public EventCallback OnSaved { get; set; }

    [Parameter]
    public EventCallback OnDeleted { get; set; }

    [Parameter]
    public EventCallback OnCancelled { get; set; }

    /// <summary>
    /// Copied into _cardinality, _crossFilter and _isActive on each open. InitialIsActive can still
    /// be overridden to false when another active relationship already joins the two tables.
    /// </summary>
    [Parameter]
    public string InitialCardinality { get; set; } = "ManyToOne";

    [Parameter]
    public string InitialCrossFilter { get; set; } = "Single";

    [Parameter]
    public bool InitialIsActive { get; set; } = true;

    /// <summary>
    /// _isOpen is the value the drawer actually shows. It follows IsOpen in OnParametersSet, but
    /// Close, Save and DeleteRelationship set it to false directly.
    /// </summary>
    private bool _isOpen;
    private bool _isSaving;
    private string _errorMessage;
    /// <summary>
    /// Working copies of the endpoints. The parameters themselves are never written, so the
    /// parent's values stay as passed while the user edits.
    /// </summary>
    private string _localFromTable;
    private string _localFromColumn;
    private string _localToTable;
    private string _localToColumn;
    /// <summary>
    /// The Initial parameters replace these values on the first open, so they only matter before
    /// that.
    /// </summary>
    private string _cardinality = "ManyToOne";
    private string _crossFilter = "Single";
    private bool _isActive = true;
    /// <summary>
    /// Sorted table names shared by both table pickers. LoadModelData clears this list and then
    /// replaces it with a new one.
    /// </summary>
    private List<string> _availableTables = new();
    /// <summary>
    /// Sorted column names per table name, excluding RowNumber columns, which GetColumns reads. The
    /// cache is rebuilt on every open, so it reflects the model as it was at that moment.
    /// </summary>
    private Dictionary<string, List<string>> _tableColumns = new();

    // Detects the closed-to-open transition so state is only (re)loaded when the drawer is opened.
    private bool _wasOpen;

    /// <summary>
    /// Runs each time the parent passes parameters, which can happen many times while the drawer
    /// stays open. Beyond copying IsOpen, all work is limited to the open transition, so a parent
    /// re-render does not wipe the user's edits. Example: IsOpen arrives as false, true, true. Only
    /// the second call loads data and resets the fields; the third just keeps _isOpen true.
    /// </summary>
    protected override void OnParametersSet()
    {
        _isOpen = IsOpen;

        // wasJustOpened must be computed before _wasOpen is updated. If the next two lines were
        // swapped, the expression would become IsOpen && !IsOpen, which is always false, and the
        // form would never load.
        var wasJustOpened = IsOpen && !_wasOpen;
        _wasOpen = IsOpen;

        if (wasJustOpened)
        {
            // Model data is loaded first so the pickers have options for the incoming table names.
            // The endpoint fields must be assigned before the OtherActiveRelationship check below,
            // because that property reads _localFromTable and _localToTable.
            LoadModelData();
            _localFromTable = FromTable;
            _localFromColumn = FromColumn;
            _localToTable = ToTable;
            _localToColumn = ToColumn;
            _cardinality = InitialCardinality;
            _crossFilter = InitialCrossFilter;
            _isActive = InitialIsActive;
            _errorMessage = null;

            // Overrides InitialIsActive. When another active relationship exists between the same
            // tables, this one opens as inactive whatever the parent passed.
            if (OtherActiveRelationship != null)
            {
                _isActive = false;
            }
        }
    }

    /// <summary>
    /// Recomputed on every read from the current working tables. It passes the open model, or null
    /// when none is loaded. For edits it also passes RelationshipName, so the relationship under
    /// edit is not counted against itself; a new relationship passes null instead. A non-null
    /// result disables the switch, shows the warning and forces the inactive state.
    /// </summary>
    private SingleColumnRelationship OtherActiveRelationship =>
        RelationshipRules.FindOtherActiveRelationship(
            SessionService.ActiveModel?.TomModel?.Model,
            _localFromTable,
            _localToTable,
            IsNewRelationship ? null : RelationshipName);

    /// <summary>
    /// Rebuilds the table and column caches from the session's open model. With no model, it
    /// returns right after clearing, leaving both caches empty and both table pickers without
    /// options.
    /// </summary>
    private void LoadModelData()
    {
        _availableTables.Clear();
        _tableColumns.Clear();

        // TomModel is read through null-conditional access, so db is null both when no model is
        // open and when the open model has no TOM model.
        var db = SessionService.ActiveModel?.TomModel;
        if (db == null) return;

        // Table names are ordered with the default string comparer. For example, Customer sorts
        // before Sales, and both pickers show that order.
        _availableTables = db.Model.Tables.Select(t => t.Name).OrderBy(n => n).ToList();

        foreach (var table in db.Model.Tables)
        {
            // RowNumber-type columns are left out, so they cannot be chosen as a relationship end.
            // The dictionary is assigned by indexer, so a repeated table name keeps the last
            // table's columns rather than throwing as Add would.
            _tableColumns[table.Name] = table.Columns
                .Where(c => c.Type != ColumnType.RowNumber)
                .Select(c => c.Name)
                .OrderBy(n => n)
                .ToList();
        }
    }

    /// <summary>
    /// Returns the cached list for a table, or a new empty list when the name is null, empty or
    /// unknown, so callers never receive null. The returned list is the cached instance itself, so
    /// any caller that modified it would change the cache.
    /// </summary>
    private List<string> GetColumns(string tableName)
    {
        if (string.IsNullOrEmpty(tableName))
            return new List<string>();

        return _tableColumns.TryGetValue(tableName, out var columns)
            ? columns
            : new List<string>();
    }

    /// <summary>
    /// Called by the From table picker. The column is cleared because a column name from the old
    /// table may not exist in the new one, and Save then refuses to proceed until a column is
    /// chosen again. If the new table pair already has another active relationship, _isActive is
    /// forced false. It is never set back to true here, so moving away from a conflict leaves the
    /// switch off until the user turns it on.
    /// </summary>
    private void OnFromTableChanged(string value)
    {
        _localFromTable = value;
        _localFromColumn = null;

        if (OtherActiveRelationship != null)
        {
            _isActive = false;
        }
    }

    /// <summary>
    /// The same steps as OnFromTableChanged, applied to the To side.
    /// </summary>
    private void OnToTableChanged(string value)
    {
        _localToTable = value;
        _localToColumn = null;

        if (OtherActiveRelationship != null)
        {
            _isActive = false;
        }
    }

    /// <summary>
    /// Swaps tables and columns as pairs through tuple assignment, so each column stays with its
    /// table. Example: From Sales.CustomerKey and To Customer.CustomerKey become From
    /// Customer.CustomerKey and To Sales.CustomerKey. The error message is cleared, while
    /// cardinality, cross-filter and the active flag stay as they were.
    /// </summary>
    private void FlipFromTo()
    {
        (_localFromTable, _localToTable) = (_localToTable, _localFromTable);
        (_localFromColumn, _localToColumn) = (_localToColumn, _localFromColumn);
        _errorMessage = null;
    }

    /// <summary>
    /// Shared by the close icon, the Cancel button and the drawer closing itself. The local flag is
    /// set first so the drawer hides on this render. The parent is then told through IsOpenChanged
    /// and OnCancelled, in that order. No model state is touched.
    /// </summary>
    private async Task Close()
    {
        _isOpen = false;
        // IsOpenChanged is awaited before OnCancelled, so a parent handling both sees the closed
        // state before it receives the cancel notification.
        await IsOpenChanged.InvokeAsync(false);
        await OnCancelled.InvokeAsync();
    }

    /// <summary>
    /// Validation runs in a fixed order and stops at the first failure, setting _errorMessage and
    /// returning without touching the model. The order is: no open model, a missing From table or
    /// column, a missing To table or column, then the OneToMany cardinality. Save runs as an event
    /// handler, so Blazor re-renders after it returns and the message appears in the alert.
    /// </summary>
    private async Task Save()
    {
        var db = SessionService.ActiveModel?.TomModel;
        if (db == null)
        {
            _errorMessage = "No model is open";
            return;
        }

        if (string.IsNullOrEmpty(_localFromTable) || string.IsNullOrEmpty(_localFromColumn))
        {
            _errorMessage = "Please select a From table and column.";
            return;
        }

        if (string.IsNullOrEmpty(_localToTable) || string.IsNullOrEmpty(_localToColumn))
        {
            _errorMessage = "Please select a To table and column.";
            return;
        }

        // OneToMany is refused because the From side must be Many. The radios never produce this
        // value, so it can only arrive through InitialCardinality.
        if (_cardinality == "OneToMany")
        {
            _errorMessage = "One-to-Many (1:*) is not valid. The From side must be Many. Use Many-to-One or flip the From/To.";
            return;
        }

        // From here on the save is in progress. The error is cleared and a render is requested so
        // the disabled Save button and its spinner can show.
        _isSaving = true;
        _errorMessage = null;
        StateHasChanged();

        try
        {
            // Preserve existing behavior settings
            var existingRel = IsNewRelationship ? null : db.Model.Relationships.Find(RelationshipName) as SingleColumnRelationship;
            // Security filtering is not on the form, so an edit reuses the existing relationship's
            // value. When the relationship is new, not found, or not a SingleColumnRelationship,
            // the lookup and cast give null and OneDirection is used.
            var securityBehavior = existingRel?.SecurityFilteringBehavior ?? SecurityFilteringBehavior.OneDirection;

            // Example: with _cardinality ManyToOne and _crossFilter Both, the definition gets
            // FromCardinality Many, ToCardinality One and CrossFilteringBehavior BothDirections.
            var definition = new AldaNo.Core.Services.Interfaces.RelationshipDefinition(
                FromTable: _localFromTable,
                FromColumn: _localFromColumn,
                ToTable: _localToTable,
                ToColumn: _localToColumn,
                FromCardinality: GetFromCardinality(),
                ToCardinality: GetToCardinality(),
                CrossFilteringBehavior: _crossFilter == "Both" ? CrossFilteringBehavior.BothDirections : CrossFilteringBehavior.OneDirection,
                IsActive: _isActive,
                SecurityFilteringBehavior: securityBehavior
            );

            // IsNewRelationship alone decides between adding and updating. For an update,
            // RelationshipName identifies the relationship, so the edited endpoints may differ
            // from the stored ones.
            if (IsNewRelationship)
            {
                ModelService.AddRelationship(db, definition);
            }
            else
            {
                ModelService.UpdateRelationship(db, RelationshipName, definition);
            }

            // ActiveModel is dereferenced with the null-forgiving operator; it was non-null when
            // db was read at the start of the method. The dirty flag is keyed by the model's Id.
            SessionService.MarkDirty(SessionService.ActiveModel!.Id, true);

            // The drawer closes and the parent is notified only after the model call returns. If
            // that call throws, execution jumps to the catch, the drawer stays open and the
            // exception message is shown in the alert.
            _isOpen = false;
            await IsOpenChanged.InvokeAsync(false);
            await OnSaved.InvokeAsync();

            // The toast text is chosen from IsNewRelationship after OnSaved has already been
            // awaited.
            Notifications.Add(IsNewRelationship ? $"Relationship created" : $"Relationship updated", Severity.Success);
        }
        catch (Exception ex)
        {
            // Catches any exception from the model call or from the parent's IsOpenChanged and
            // OnSaved handlers. It logs the full text and shows the message in the alert, and the
            // form keeps its values for another attempt.
            DebugLogService.LogError("RelationshipEditor", "Save failed: " + ex.Message, ex.ToString());
            _errorMessage = ex.Message;
        }
        finally
        {
            // Runs on success and failure alike, re-enabling the Save button and requesting a
            // render.
            _isSaving = false;
            StateHasChanged();
        }
    }

    /// <summary>
    /// Asks for confirmation first, and nothing changes unless the user clicks Delete. The
    /// relationship is removed directly from the model's Relationships collection by name, not
    /// through the model service that Save uses. If no relationship named RelationshipName exists,
    /// the method does nothing: the drawer stays open and no message appears. Failures are reported
    /// as a notification, not in the form's error alert.
    /// </summary>
    private async Task DeleteRelationship()
    {
        var confirmed = await DialogService.ShowMessageBoxAsync(
            "Delete Relationship",
            "Are you sure you want to delete this relationship?",
            yesText: "Delete", cancelText: "Cancel");

        // The message box result is a nullable bool. Any result other than true, including null,
        // counts as a refusal and leaves the model untouched.
        if (confirmed != true) return;

        // Without an open model, the method returns silently after the user has confirmed.
        var db = SessionService.ActiveModel?.TomModel;
        if (db == null) return;

        try
        {
            var relationship = db.Model.Relationships.Find(RelationshipName);
            if (relationship != null)
            {
                // The session is marked dirty and the drawer closes only when a relationship was
                // actually found and removed. Closing notifies IsOpenChanged and then OnDeleted,
                // in the same order Save uses.
                db.Model.Relationships.Remove(relationship);
                SessionService.MarkDirty(SessionService.ActiveModel!.Id, true);

                _isOpen = false;
                await IsOpenChanged.InvokeAsync(false);
                await OnDeleted.InvokeAsync();
                Notifications.Add($"Relationship deleted", Severity.Success);
            }
        }
        catch (Exception ex)
        {
            DebugLogService.LogError("RelationshipEditor", $"Failed to delete relationship: {ex.Message}", ex.ToString());
            // A failed delete leaves the drawer open with its fields intact and shows the error as
            // a notification, after logging the full exception text.
            Notifications.Add($"Failed to delete relationship: {ex.Message}", Severity.Error);
        }
    }

    /// <summary>
    /// Maps the cardinality string to the From end. OneToOne and OneToMany give One; everything
    /// else, including ManyToOne, ManyToMany and null, gives Many.
    /// </summary>
    private RelationshipEndCardinality GetFromCardinality()
    {
        return _cardinality switch
        {
            "OneToOne" => RelationshipEndCardinality.One,
            "OneToMany" => RelationshipEndCardinality.One,
            _ => RelationshipEndCardinality.Many
        };
    }

    /// <summary>
    /// Maps the cardinality string to the To end. OneToOne and ManyToOne give One; everything else
    /// gives Many. Combined with GetFromCardinality, ManyToOne gives Many to One, OneToOne gives
    /// One to One, ManyToMany gives Many to Many, and an unrecognised string gives Many to Many.
    /// </summary>
    private RelationshipEndCardinality GetToCardinality()
    {
        return _cardinality switch
        {
            "OneToOne" => RelationshipEndCardinality.One,
            "ManyToOne" => RelationshipEndCardinality.One,
            _ => RelationshipEndCardinality.Many
        };
    }

    #line default
    #line hidden
#nullable disable
    /// <summary>
    /// Injected services. DebugLogService records save and delete failures, and Notifications shows
    /// success and delete-failure messages. DialogService asks for delete confirmation, and
    /// SessionService supplies the open model and the dirty flag. ModelService adds or updates
    /// relationships.
    /// </summary>
    [global::Microsoft.AspNetCore.Components.InjectAttribute] private AldaNo.Core.Services.DebugLogService DebugLogService { get; set; }
    [global::Microsoft.AspNetCore.Components.InjectAttribute] private NotificationService Notifications { get; set; }
    [global::Microsoft.AspNetCore.Components.InjectAttribute] private MudBlazor.IDialogService DialogService { get; set; }
    [global::Microsoft.AspNetCore.Components.InjectAttribute] private ModelSessionService SessionService { get; set; }
    [global::Microsoft.AspNetCore.Components.InjectAttribute] private IModelService ModelService { get; set; }
    }
}
#pragma warning restore 1591
