using AldaNo.Core.Services.Interfaces;

namespace AldaNo.Core.Services;

/// <summary>
/// Service for managing application themes and visual settings.
/// </summary>
public class ThemeService
{
    private readonly ISettingsService _settingsService;

    public event Action? ThemeChanged;

    public ThemeService(ISettingsService settingsService)
    {
        _settingsService = settingsService;
    }

    public string CurrentTheme => _settingsService.Settings.Theme;

    public string AccentColor => _settingsService.Settings.AccentColor;

    public int FontSize => _settingsService.Settings.FontSize;

    public string FontFamily => _settingsService.Settings.FontFamily;

    public bool IsDarkTheme => CurrentTheme.Equals("Dark", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// UI density: "Standard" (default) or "Touch" (larger).
    /// </summary>
    public string UIDensity => _settingsService.Settings.UIDensity;

    public bool IsTouchDensity => UIDensity.Equals("Touch", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Every setter saves before raising ThemeChanged, so handlers that reread settings see
    /// persisted values. Values other than font size are stored unvalidated.
    /// </summary>
    public async Task SetThemeAsync(string theme)
    {
        _settingsService.Settings.Theme = theme;
        await _settingsService.SaveAsync();
        ThemeChanged?.Invoke();
    }

    public async Task SetUIDensityAsync(string density)
    {
        _settingsService.Settings.UIDensity = density;
        await _settingsService.SaveAsync();
        ThemeChanged?.Invoke();
    }

    public async Task SetAccentColorAsync(string color)
    {
        _settingsService.Settings.AccentColor = color;
        await _settingsService.SaveAsync();
        ThemeChanged?.Invoke();
    }

    public async Task SetFontSizeAsync(int size)
    {
        // Font size is kept within 10 to 24; example: 30 is saved as 24 and 8 as 10.
        _settingsService.Settings.FontSize = Math.Clamp(size, 10, 24);
        await _settingsService.SaveAsync();
        ThemeChanged?.Invoke();
    }

    public async Task SetFontFamilyAsync(string family)
    {
        _settingsService.Settings.FontFamily = family;
        await _settingsService.SaveAsync();
        ThemeChanged?.Invoke();
    }

    /// <summary>
    /// Gets the list of available themes.
    /// </summary>
    public static IReadOnlyList<string> AvailableThemes => ["Light", "Dark"];

    /// <summary>
    /// Gets the list of available UI densities.
    /// </summary>
    public static IReadOnlyList<string> AvailableDensities => ["Standard", "Touch"];

    /// <summary>
    /// Gets the list of available accent colors.
    /// </summary>
    public static IReadOnlyList<string> AvailableAccentColors => ["Blue", "Purple", "Green", "Orange", "Red", "Teal", "Pink", "Amber"];

    /// <summary>
    /// Gets the list of available monospace font families.
    /// </summary>
    public static IReadOnlyList<string> AvailableFontFamilies => ["Default", "JetBrains Mono", "Fira Code", "Consolas", "Source Code Pro", "Cascadia Code"];
}
