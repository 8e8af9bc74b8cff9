/*
 * Keeps a registry of commands keyed by Id, raises CommandsChanged on each change, and runs or
 * searches them for callers such as KeyboardShortcutService.
 */
namespace AldaNo.Core.Services;

public class CommandService
{
    private readonly Dictionary<string, CommandDefinition> _commands = new();

    public event Action? CommandsChanged;

    public IReadOnlyCollection<CommandDefinition> Commands => _commands.Values;

    public void RegisterCommand(CommandDefinition command)
    {
        // Registering an existing Id replaces the earlier command; the event fires either way.
        _commands[command.Id] = command;
        CommandsChanged?.Invoke();
    }

    public void UnregisterCommand(string commandId)
    {
        // The event fires only when something was actually removed.
        if (_commands.Remove(commandId))
        {
            CommandsChanged?.Invoke();
        }
    }

    public CommandDefinition? GetCommand(string commandId)
    {
        return _commands.TryGetValue(commandId, out var command) ? command : null;
    }

    /// <summary>
    /// Returns true when the command exists and CanExecute is absent or true, even if neither
    /// delegate is set; unknown Ids and refused commands return false.
    /// </summary>
    public async Task<bool> ExecuteCommandAsync(string commandId)
    {
        if (_commands.TryGetValue(commandId, out var command))
        {
            if (command.CanExecute is null || command.CanExecute())
            {
                if (command.ExecuteAsync is not null)
                {
                    await command.ExecuteAsync();
                }
                else
                {
                    command.Execute?.Invoke();
                }
                return true;
            }
        }
        return false;
    }

    public IEnumerable<CommandDefinition> SearchCommands(string query)
    {
        // An empty or whitespace query lists every visible command, ordered by category then
        // label, unscored.
        if (string.IsNullOrWhiteSpace(query))
        {
            return _commands.Values
                .Where(c => !c.IsHidden)
                .OrderBy(c => c.Category)
                .ThenBy(c => c.Label);
        }

        var lowerQuery = query.ToLowerInvariant();
        // Matches case-insensitively in label, category or keywords, then sorts by ScoreMatch with
        // category and label as tie-breakers.
        return _commands.Values
            .Where(c => !c.IsHidden &&
                (c.Label.ToLowerInvariant().Contains(lowerQuery) ||
                 c.Category.ToLowerInvariant().Contains(lowerQuery) ||
                 (c.Keywords?.Any(k => k.ToLowerInvariant().Contains(lowerQuery)) ?? false)))
            .OrderByDescending(c => ScoreMatch(c, lowerQuery))
            .ThenBy(c => c.Category)
            .ThenBy(c => c.Label);
    }

    /// <summary>
    /// Label points are exclusive: exact 100, prefix 50, substring 25; category adds 10 and any
    /// keyword 15. For label "Open File", category "File" and query "file": substring 25 plus
    /// category 10 gives 35.
    /// </summary>
    private static int ScoreMatch(CommandDefinition command, string query)
    {
        var score = 0;
        if (command.Label.ToLowerInvariant() == query)
            score += 100;
        else if (command.Label.ToLowerInvariant().StartsWith(query))
            score += 50;
        else if (command.Label.ToLowerInvariant().Contains(query))
            score += 25;

        if (command.Category.ToLowerInvariant().Contains(query))
            score += 10;

        if (command.Keywords?.Any(k => k.ToLowerInvariant().Contains(query)) ?? false)
            score += 15;

        return score;
    }
}
