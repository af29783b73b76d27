/*
 * Defines enums for enrolment results, refresh outcomes, and the licence gate's state and the
 * reason it is closed.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Security.Cryptography;
using System.Collections.Concurrent;
using System.ComponentModel.DataAnnotations;
using Cyvofen.Windows.Models;

namespace Cyvofen.Windows.Licensing
{
    /// <summary>
    /// Enrolment result: linked, device limit reached, or trial already used on this device.
    /// </summary>
    public enum EnrolKind { Linked, DeviceLimit, TrialUsedOnDevice }
    public enum RefreshOutcome { Active, NoSubscription, NoToken, Revoked, Failed }

    // Why the licence gate is closed.
    public enum GateReason { None, NoCertificate, Revoked, TrialEnded, SubscriptionEnded, OfflineExpired, ClockChanged }

    // State of the licence gate.
    public enum GateState { Starting, SignIn, Unlocked, Paywall }
}
