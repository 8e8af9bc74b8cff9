using AldaNo.Core.Models;
using AldaNo.Core.Services;
using AldaNo.Core.Services.Interfaces;
using AldaNo.Tests.Core;
using AldaNo.Tests.Start;
using AldaNo.UI.Services;
using Bunit;
using Bunit.Rendering;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using MudBlazor;

namespace AldaNo.Tests.UI;

/// <summary>
/// The program's composition with the sample model opened as the Files explorer opens a TMDL folder.
/// </summary>
public abstract class WorkspaceContext : BunitContext, IAsyncLifetime
{
    private protected readonly CoreHost _files = new();
    private protected OpenModelState _model = null!;

    protected WorkspaceContext() => StartTests.Compose(this);

    public async Task InitializeAsync()
    {
        _model = await Services.GetRequiredService<IModelService>().OpenTmdlFolderAsync(_files.CopySample().Tmdl);
        Services.GetRequiredService<ModelSessionService>().AddModel(_model);
    }

    Task IAsyncLifetime.DisposeAsync()
    {
        Services.GetRequiredService<ModelEditPersistence>().StopAutoSave();
        _files.Dispose();
        return DisposeAsync().AsTask();
    }

    /// <summary>The component inside the providers the App puts around the layout.</summary>
    protected IRenderedComponent<ContainerFragment> RenderInApp(RenderFragment content) => Render(b =>
    {
        b.OpenComponent<MudPopoverProvider>(0);
        b.CloseComponent();
        b.OpenComponent<MudDialogProvider>(1);
        b.CloseComponent();
        b.AddContent(2, content);
    });
}
