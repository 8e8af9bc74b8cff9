/*
 * Log severity levels; Diagnostic is declared last, so it compares above Error.
 */
namespace AldaNo.Core.Services;

public enum LogLevel
{
    Debug,
    Info,
    Warning,
    Error,
    Diagnostic
}
