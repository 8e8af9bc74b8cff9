using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace AldaNo.Core.Services.Ai;

public record OpenAiModelInfo(
    string Id,
    string ParameterSize,
    string Quantization,
    long? SizeBytes,
    int? ContextLength,
    IReadOnlyList<string> Capabilities)
{
    /// Compact parameter-size · quantization · size · context · capabilities line (omitted fields
    /// dropped). "completion" is noise — every chat model has it — so it is filtered out here.
    public string Summary()
    {
        var parts = new List<string>();
        if (!string.IsNullOrWhiteSpace(ParameterSize)) parts.Add(ParameterSize);
        if (!string.IsNullOrWhiteSpace(Quantization)) parts.Add(Quantization);
        // Null, zero and negative sizes are dropped. Units are decimal: 4,900,000,000 bytes shows
        // "4.9 GB", but 999,600,000 rounds to "1000 MB".
        if (SizeBytes is > 0) parts.Add(FormatSize(SizeBytes.Value));
        // N0 follows the current culture: 131072 becomes "131,072 ctx" under en-US.
        if (ContextLength is > 0) parts.Add($"{ContextLength.Value:N0} ctx");
        var caps = Capabilities.Where(c => !string.Equals(c, "completion", StringComparison.OrdinalIgnoreCase)).ToList();
        if (caps.Count > 0) parts.Add(string.Join(", ", caps));
        // With no fields present the summary is an empty string.
        return string.Join(" · ", parts);
    }

    // Megabytes below a GB, gigabytes above.
    private static string FormatSize(long bytes) =>
        bytes < 1_000_000_000L ? $"{bytes / 1e6:0} MB" : $"{bytes / 1e9:0.0} GB";
}

public record ModelDiscoveryResult(IReadOnlyList<OpenAiModelInfo> Models, string Url, string RawBody);
