/*
 * Shows a sign-in and returns its string result, or null; sign-out is a separate call.
 */
namespace AldaNo.Core.Services.Interfaces;

public interface IClerkAuthService
{
    Task<string?> ShowSignInAsync(CancellationToken ct = default);
    Task SignOutAsync();
}
