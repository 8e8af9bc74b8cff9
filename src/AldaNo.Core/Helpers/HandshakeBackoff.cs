using System;

namespace AldaNo.Core.Helpers;

/// <summary>
/// Pure, side-effect-free timing/outcome policy for the host handshake retry loop.
/// Given the result of a handshake attempt and how much time has elapsed since the
/// loop started, returns how long to wait before the next attempt, or that no
/// further attempt should be made.
/// </summary>
public static class HandshakeBackoff
{
    /// <summary>Quick phase duration — exponential backoff until this much time
    /// has elapsed since the loop started.</summary>
    public static readonly TimeSpan QuickPhaseDuration = TimeSpan.FromMinutes(10);

    /// <summary>Slow steady cadence used after the quick phase.</summary>
    public static readonly TimeSpan SlowInterval = TimeSpan.FromMinutes(50);

    /// <summary>
    /// Client gives up on a <see cref="HandshakeOutcome.Blocked"/> host after
    /// this many failed attempts.
    /// </summary>
    public const int BlockedMaxAttempts = 2;

    /// <summary>Wait between a <see cref="HandshakeOutcome.Blocked"/> client's
    /// few attempts before giving up.</summary>
    public static readonly TimeSpan BlockedRetryInterval = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Next wait before retrying, or <c>null</c> when no further attempt should
    /// be made. <paramref name="failedAttempts"/> is attempts so far, including
    /// the one that just produced <paramref name="outcome"/>; <paramref name="elapsed"/>
    /// is time since the loop started (drives quick-phase backoff vs. the slow
    /// steady cadence).
    /// </summary>
    public static TimeSpan? NextDelay(HandshakeOutcome outcome, int failedAttempts, TimeSpan elapsed)
        => outcome switch
        {
            HandshakeOutcome.Success => null,
            HandshakeOutcome.VersionRevoked => null,
            HandshakeOutcome.Blocked => failedAttempts < BlockedMaxAttempts ? BlockedRetryInterval : null,
            _ => elapsed < QuickPhaseDuration
                ? TimeSpan.FromSeconds(Math.Min(Math.Pow(2, failedAttempts), 60))
                : SlowInterval,
        };
}
