namespace AldaNo.Core.Services;

/// <summary>
/// The BelveFen (hosted) licence server address. Fixed by default; the developer override hook is
/// gated by ``OverrideAllowed``, which is a compile-time constant that stays <c>false</c>.
/// </summary>
public static class BelveFenServer
{
    /// The production endpoint: https, no port, no trailing slash.
    public const string DefaultAddress = "https://licensing.example";

    /// Dev-only override, honoured only when <see cref="OverrideAllowed"/> is true.
    public const string OverrideVariable = "FF_LICENSE_API_URL";

    /// The gate for the override hook.
    public const bool OverrideAllowed = false;

    /// Pure resolution for tests: flag on and a parseable absolute http(s) value → that value; anything else
    /// → the default. Empty/whitespace → default. Parses only — never attempts a request.
    public static Uri Resolve(string? overrideValue, bool overrideAllowed)
    {
        // Trim first so a value padded with spaces still parses; a null value makes TryCreate fail
        // and yields the default.
        if (overrideAllowed && Uri.TryCreate(overrideValue?.Trim(), UriKind.Absolute, out var uri)
            && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp))
            return uri;
        // A fresh Uri per call; DefaultAddress must therefore stay a valid absolute URI or this
        // throws.
        return new Uri(DefaultAddress);
    }

    /// Resolved once per process.
    public static Uri BaseAddress { get; } =
        Resolve(Environment.GetEnvironmentVariable(OverrideVariable), OverrideAllowed);

    /// True when an override value is set but ignored because the hook is off.
    public static bool OverrideIgnored { get; } =
        OverrideAllowed == false && !string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable(OverrideVariable));
}
