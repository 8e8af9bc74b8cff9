/*
 * Maps shortcut strings to command Ids and runs the mapped command through CommandService when a
 * key event arrives. Registered shortcuts and incoming events both reduce to one form, modifiers
 * in Ctrl, Shift, Alt, Meta order then the uppercased key, so they compare as dictionary keys.
 */
namespace AldaNo.Core.Services;

public class KeyboardShortcutService
{
    private readonly CommandService _commandService;
    private readonly Dictionary<string, string> _shortcutToCommand = new();

    public KeyboardShortcutService(CommandService commandService)
    {
        _commandService = commandService;
    }

    public void RegisterShortcut(string shortcut, string commandId)
    {
        var normalized = NormalizeShortcut(shortcut);
        // A shortcut maps to one command; registering it again replaces the earlier Id.
        _shortcutToCommand[normalized] = commandId;
    }

    public void UnregisterShortcut(string shortcut)
    {
        var normalized = NormalizeShortcut(shortcut);
        _shortcutToCommand.Remove(normalized);
    }

    /// <summary>
    /// Returns false when no shortcut matches, otherwise whatever ExecuteCommandAsync reports.
    /// </summary>
    public async Task<bool> HandleKeyboardEventAsync(string key, bool ctrl, bool shift, bool alt, bool meta)
    {
        var shortcut = BuildShortcut(key, ctrl, shift, alt, meta);
        if (_shortcutToCommand.TryGetValue(shortcut, out var commandId))
        {
            return await _commandService.ExecuteCommandAsync(commandId);
        }
        return false;
    }

    /// <summary>
    /// Returns the first shortcut, in normalized form, bound to the Id in dictionary enumeration
    /// order, or null.
    /// </summary>
    public string? GetShortcutForCommand(string commandId)
    {
        foreach (var (shortcut, id) in _shortcutToCommand)
        {
            if (id == commandId)
                return shortcut;
        }
        return null;
    }

    private static string BuildShortcut(string key, bool ctrl, bool shift, bool alt, bool meta)
    {
        var parts = new List<string>();
        if (ctrl) parts.Add("Ctrl");
        if (shift) parts.Add("Shift");
        if (alt) parts.Add("Alt");
        if (meta) parts.Add("Meta");
        parts.Add(key.ToUpperInvariant());
        return string.Join("+", parts);
    }

    /// <summary>
    /// Modifiers are matched case-insensitively, put in canonical order and spelling; other parts
    /// are uppercased and follow in their own order. For example "shift + ctrl+k" becomes
    /// "Ctrl+Shift+K", the same string BuildShortcut makes for key "k" with ctrl and shift set.
    /// </summary>
    private static string NormalizeShortcut(string shortcut)
    {
        var parts = shortcut.Split('+', StringSplitOptions.RemoveEmptyEntries)
            .Select(p => p.Trim())
            .ToList();

        var modifiers = new[] { "Ctrl", "Shift", "Alt", "Meta" };
        var normalizedParts = parts
            .Where(p => modifiers.Contains(p, StringComparer.OrdinalIgnoreCase))
            .OrderBy(p => Array.FindIndex(modifiers, m => m.Equals(p, StringComparison.OrdinalIgnoreCase)))
            .Concat(parts.Where(p => !modifiers.Contains(p, StringComparer.OrdinalIgnoreCase)));

        return string.Join("+", normalizedParts.Select(p =>
            modifiers.Contains(p, StringComparer.OrdinalIgnoreCase)
                ? modifiers.First(m => m.Equals(p, StringComparison.OrdinalIgnoreCase))
                : p.ToUpperInvariant()));
    }
}
