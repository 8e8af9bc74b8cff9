/*
 * Renders the whole App on the program's composition and sets the accent colour, editor font size
 * and font family through ThemeService. It then checks that MudThemeProvider's light palette and
 * the inline style of the first div pick up these values.
 */
using AldaNo.Core.Services;
using AldaNo.Tests.Start;
using Bunit;
using Microsoft.Extensions.DependencyInjection;
using MudBlazor;

namespace AldaNo.Tests.UI;

/// <summary>Settings > Appearance reaches the rendered app: accent colour, editor font size and family.</summary>
public sealed class AppearanceTests : BunitContext, IAsyncLifetime
{
    public AppearanceTests() => StartTests.Compose(this);

    Task IAsyncLifetime.InitializeAsync() => Task.CompletedTask;
    Task IAsyncLifetime.DisposeAsync() => DisposeAsync().AsTask();

    [Fact]
    public async Task The_chosen_accent_colour_and_editor_font_reach_the_app()
    {
        var cut = Render<AldaNo.UI.App>();
        var theme = Services.GetRequiredService<ThemeService>();

        // The theme setters run on the renderer's dispatcher so the re-render they cause happens
        // there.
        await cut.InvokeAsync(async () =>
        {
            await theme.SetAccentColorAsync("Green");
            await theme.SetFontSizeAsync(18);
            await theme.SetFontFamilyAsync("Fira Code");
        });

        // Retried until the re-render lands: Green must come out as #2e7d32 in hex (case ignored),
        // and the style must carry the size in px and the family with a monospace fallback.
        cut.WaitForAssertion(() =>
        {
            Assert.Equal("#2e7d32", cut.FindComponent<MudThemeProvider>().Instance.Theme!.PaletteLight.Primary.ToString(MudBlazor.Utilities.MudColorOutputFormats.Hex), ignoreCase: true);
            var style = cut.Find("div").GetAttribute("style");
            Assert.Contains("--sse-font-size: 18px", style);
            Assert.Contains("--sse-font-family: \"Fira Code\", monospace", style);
        });
    }
}
