/*
 * Collects notifications in an append-only in-memory list and raises MessageAdded after each one
 * is added, so subscribers can then read Latest.
 */
using MudBlazor;

namespace AldaNo.UI.Services
{
    public class NotificationService
    {
        private readonly List<NotificationMessage> _messages = [];
        public IReadOnlyList<NotificationMessage> Messages => _messages;

        public NotificationMessage? Latest => _messages.Count > 0
            ? _messages[^1]
            : null;

        public event Action? MessageAdded;

        public void Add(string message, Severity severity = Severity.Normal)
        {
            _messages.Add(new NotificationMessage(message, severity, DateTime.Now));
            // The event is raised after the add, so handlers already see the new message as
            // Latest.
            MessageAdded?.Invoke();
        }
    }
}
