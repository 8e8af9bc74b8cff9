/*
 * Formats a string's UTF-8 byte count, or a raw byte count, as a B, KB or MB label with 1024-based
 * units.
 */
using System.Text;

namespace AldaNo.Core.Helpers;

public static class TextSize
{
    public static string Describe(string text)
    {
        return Describe(Encoding.UTF8.GetByteCount(text));
    }

    public static string Describe(long bytes)
    {
        return bytes switch
        {
            < 1024 => $"{bytes} B",
            < 1024 * 1024 => $"{bytes / 1024d:0.#} KB",
            _ => $"{bytes / (1024d * 1024d):0.#} MB",
        };
    }
}
