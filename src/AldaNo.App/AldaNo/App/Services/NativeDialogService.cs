/*
 * Shows native folder, open-file and save-file dialogs on a Photino window and hands each chosen
 * path back as a task. Initialize must store the window first; until then every picker returns a
 * completed task holding null. Each picker queues work on the thread pool, which calls the
 * window's Invoke to run the dialog, and a TaskCompletionSource carries the chosen path or the
 * exception back to the caller. The open and save pickers build the same dialog filters from a
 * semicolon-separated extension string, and the save picker also writes the given bytes to the
 * chosen path.
 */
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Photino.NET;
using AldaNo.UI.Services;

namespace AldaNo.App.Services;

/// <summary>
/// Photino implementation of the INativeDialogService.
/// All PhotinoWindow.ShowOpenFolder/ShowOpenFile/ShowSaveFile calls run on the UI
/// thread: PhotinoWindow.Invoke() routes the callback to the UI thread and the result is
/// published back via a TaskCompletionSource.
/// </summary>
public class NativeDialogService : INativeDialogService
{
    /// <summary>
    /// Null until Initialize runs; every picker and IsAvailable check it.
    /// </summary>
    private PhotinoWindow? _window;

    /// <summary>
    /// Initializes the dialog service with the Photino window.
    /// Must be called after the window is created in Program.cs.
    /// </summary>
    public void Initialize(PhotinoWindow window)
    {
        // A later call replaces the stored window, and dialogs opened afterwards use the new one.
        _window = window;
    }

    /// <summary>
    /// Checks if dialogs are available (window has been initialized).
    /// </summary>
    public bool IsAvailable => _window is not null;

    /// <inheritdoc />
    public Task<string?> ShowFolderPickerAsync(string title = "Select Folder")
    {
        // Without a window no dialog can be shown, so the caller gets null, the same value a
        // cancelled dialog gives.
        if (_window is null)
        {
            return Task.FromResult<string?>(null);
        }

        var tcs = new TaskCompletionSource<string?>();
        // Task.Run returns at once, so the caller gets tcs.Task without waiting for the dialog;
        // that task completes only when the Invoke callback sets a result or an exception.
        Task.Run(() =>
        {
            try
            {
                _window.Invoke(() =>
                {
                    try
                    {
                        // Multiselect is off, and only the first returned path is used; a null or
                        // empty array gives null.
                        var paths = _window.ShowOpenFolder(title, null, false);
                        tcs.SetResult(paths?.FirstOrDefault());
                    }
                    catch (System.Exception ex)
                    {
                        tcs.SetException(ex);
                    }
                });
            }
            catch (System.Exception ex)
            {
                // TrySetException does not throw if the callback has already completed the task,
                // so an error from Invoke itself never fails twice.
                tcs.TrySetException(ex);
            }
        });
        return tcs.Task;
    }

    /// <inheritdoc />
    public Task<string?> ShowFilePickerAsync(string title = "Select File", string? extensionFilter = null)
    {
        if (_window is null)
        {
            return Task.FromResult<string?>(null);
        }

        var tcs = new TaskCompletionSource<string?>();
        Task.Run(() =>
        {
            try
            {
                _window.Invoke(() =>
                {
                    try
                    {
                        (string name, string[] extensions)[]? filters = null;
                        // A null filter opens the dialog without filters; an empty or
                        // all-semicolon string yields no extensions, so only the "All files" entry
                        // remains.
                        if (extensionFilter is not null)
                        {
                            // Leading '*' and '.' are stripped in any order, so "*.csv;.txt"
                            // becomes "csv" and "txt", giving filters ("*.csv", [csv]), ("*.txt",
                            // [txt]) and then ("All files", [*]).
                            var exts = extensionFilter
                                .Split(';', System.StringSplitOptions.RemoveEmptyEntries)
                                .Select(e => e.TrimStart('*', '.'))
                                .ToArray();

                            var list = new System.Collections.Generic.List<(string, string[])>();
                            foreach (var ext in exts)
                            {
                                list.Add(("*." + ext, new[] { ext }));
                            }
                            // "All files" is always appended after the named extensions, so it is
                            // the last choice in the list.
                            list.Add(("All files", new[] { "*" }));
                            filters = list.ToArray();
                        }

                        var paths = _window.ShowOpenFile(title, null, false, filters);
                        tcs.SetResult(paths?.FirstOrDefault());
                    }
                    catch (System.Exception ex)
                    {
                        tcs.SetException(ex);
                    }
                });
            }
            catch (System.Exception ex)
            {
                tcs.TrySetException(ex);
            }
        });
        return tcs.Task;
    }

    /// <inheritdoc />
    public Task<string?> ShowSaveFilePickerAsync(byte[] content, string suggestedFileName, string title = "Save File", string? extensionFilter = null)
    {
        if (_window is null)
        {
            return Task.FromResult<string?>(null);
        }

        var tcs = new TaskCompletionSource<string?>();
        Task.Run(() =>
        {
            try
            {
                _window.Invoke(() =>
                {
                    try
                    {
                        (string name, string[] extensions)[]? filters = null;
                        if (extensionFilter is not null)
                        {
                            // Filters are parsed the same way as in ShowFilePickerAsync.
                            var exts = extensionFilter
                                .Split(';', System.StringSplitOptions.RemoveEmptyEntries)
                                .Select(e => e.TrimStart('*', '.'))
                                .ToArray();

                            var list = new System.Collections.Generic.List<(string, string[])>();
                            foreach (var ext in exts)
                            {
                                list.Add(("*." + ext, new[] { ext }));
                            }
                            list.Add(("All files", new[] { "*" }));
                            filters = list.ToArray();
                        }

                        // suggestedFileName prefills the dialog; a null or empty return means the
                        // user cancelled, and nothing is written.
                        var path = _window.ShowSaveFile(title, suggestedFileName, filters);
                        if (string.IsNullOrEmpty(path))
                        {
                            tcs.SetResult(null);
                            return;
                        }

                        // The bytes are written inside the same callback and replace any existing
                        // file, so a write error reaches the caller as the task's exception and no
                        // path is returned.
                        File.WriteAllBytes(path, content);
                        tcs.SetResult(path);
                    }
                    catch (System.Exception ex)
                    {
                        tcs.SetException(ex);
                    }
                });
            }
            catch (System.Exception ex)
            {
                tcs.TrySetException(ex);
            }
        });
        return tcs.Task;
    }
}
