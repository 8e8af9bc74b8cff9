using System;

namespace AldaNo.Core.Services.Ai;

/// <summary>
/// Counts "description" markers across streamed text chunks and reports the running count.
/// </summary>
internal sealed class DescriptionProgressCounter
{
    private const string Marker = "\"description\"";
    private int _count;
    private int _lastReported;
    private string _carry = ""; // tail of the previous chunk so a split marker still matches

    public int Count => _count;

    public void Advance(string? delta, IProgress<int>? generated)
    {
        // With no listener or an empty chunk, nothing is counted, so Count stays 0 when no
        // progress is requested.
        if (generated == null || string.IsNullOrEmpty(delta))
            return;

        string window = _carry + delta;
        int at = 0;
        while ((at = window.IndexOf(Marker, at, StringComparison.Ordinal)) >= 0)
        {
            _count++;
            at += Marker.Length;
        }

        // The last 12 characters are kept, one less than the marker length. This lets a split
        // marker join up without a full marker being counted twice.
        _carry = window.Length > Marker.Length
            ? window[^(Marker.Length - 1)..]
            : window;

        if (_count != _lastReported)
        {
            _lastReported = _count;
            generated.Report(_count);
        }
    }
}
