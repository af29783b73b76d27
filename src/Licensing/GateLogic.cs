using System;

namespace Cyvofen.Windows.Licensing;

/// <summary>
/// Everything the gate needs to know about one certificate, reduced to structured conditions
/// the UI acts on.
/// </summary>
public sealed record GateDecision(
    GateState State,
    GateReason Reason,
    bool NeedsRefresh,
    bool WipeCredentials = false);

/// <summary>The pure part of the gate. Holds no state and reads no clock: the caller passes
/// <c>now</c> and the two remembered high-water marks.</summary>
public static class GateRules
{
    /// <summary>How far the clock may read behind a remembered mark before the gate treats it
    /// as having been set back.</summary>
    public static readonly TimeSpan ClockSlack = TimeSpan.FromHours(1);

    /// <summary>
    /// The checks run in a fixed order: device match, revocation, clock set-back, then expiry. The
    /// first match wins, so a revoked certificate is never reported as a clock change.
    /// </summary>
    public static GateDecision Decide(
        LicencePayload? payload,
        string? deviceId,
        DateTimeOffset now,
        DateTimeOffset? lastIssuedSeen = null,
        DateTimeOffset? lastNowSeen = null)
    {
        // A certificate issued to another device counts as no certificate, not as revoked. The
        // device ids are compared without regard to case.
        if (payload is null ||
            !string.Equals(payload.DeviceId, deviceId, StringComparison.OrdinalIgnoreCase))
        {
            return new GateDecision(GateState.SignIn, GateReason.NoCertificate, NeedsRefresh: false);
        }

        if (payload.Status == "revoked")
        {
            return new GateDecision(
                GateState.SignIn,
                GateReason.Revoked,
                NeedsRefresh: false,
                WipeCredentials: true);
        }

        // With one hour of slack and a mark of 12:00, only a clock reading before 11:00 trips this
        // check. A mark that was never recorded never trips it.
        if ((lastIssuedSeen is { } issuedSeen && now < issuedSeen - ClockSlack) ||
            (lastNowSeen is { } nowSeen && now < nowSeen - ClockSlack))
        {
            return new GateDecision(
                GateState.Paywall,
                GateReason.ClockChanged,
                NeedsRefresh: true,
                WipeCredentials: false);
        }

        bool refreshDue = now >= payload.CheckAfter;

        // A null AccessUntil means access has no end date. OfflineUntil has no such exemption.
        if (payload.IsUsableStatus && now < payload.OfflineUntil &&
            payload.AccessUntil is var access && (access is null || now < access))
        {
            return new GateDecision(GateState.Unlocked, GateReason.None, refreshDue);
        }

        // Reached when the status is usable and access has not ended, so only the offline window
        // has run out.
        if (payload.IsUsableStatus &&
            !(payload.AccessUntil is { } accessEnd && now >= accessEnd))
        {
            // A usable status past the offline cut: only a refresh can unlock again.
            return new GateDecision(GateState.Paywall, GateReason.OfflineExpired, NeedsRefresh: true);
        }

        // Every plan other than "trial" reads as an ended subscription, and that includes unusable
        // statuses.
        return new GateDecision(
            GateState.Paywall,
            payload.Plan == "trial"
                ? GateReason.TrialEnded
                : GateReason.SubscriptionEnded,
            NeedsRefresh: true);
    }
}
