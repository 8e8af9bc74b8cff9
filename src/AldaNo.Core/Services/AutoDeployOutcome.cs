/*
 * Seven possible outcomes of an automatic deploy attempt, from Deployed to Failed.
 */
namespace AldaNo.Core.Services;

public enum AutoDeployOutcome
{
    Deployed,
    Disabled,
    NoWorkingServer,
    SignInRequired,
    AlreadyRunning,
    Cancelled,
    Failed
}
