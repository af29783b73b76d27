using Cyvofen.Windows.Data;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Cyvofen.Windows.Licensing
{
    /// <summary>
    /// Daily update check. Throttled to one call per <see cref="Interval"/>.
    /// A network failure never reports an update.
    /// </summary>
    public sealed class UpdateChecker
    {
        public UpdateChecker(LicenceApi api, LicenceStateFile state, Func<DateTimeOffset>? clock = null)
        {
            _api = api;
            _state = state;
            _clock = clock ?? (() => DateTimeOffset.UtcNow);
        }

        private LicenceApi _api;
        private LicenceStateFile _state;
        private readonly Func<DateTimeOffset> _clock;

        /// <summary>Once a day.</summary>
        public static readonly TimeSpan Interval = TimeSpan.FromHours(24);

        /// <summary>
        /// Whether a fresh check is due.
        /// </summary>
        public bool Due
        {
            get
            {
                if (_state.LastUpdateCheck is { } last)
                {
                    var sinceLast = _clock() - last;
                    if (sinceLast >= Interval) return true;
                    // A backwards clock makes sinceLast negative, which alone would block checks
                    // until the clock caught up again.
                    if (_clock() < last) return true;   // clock went backwards
                    return false;
                }
                return true;
            }
        }

        /// <summary>
        /// The newer release, if one is out and a check is due. <c>null</c> otherwise,
        /// including on a failed check.
        /// </summary>
        public async Task<UpdateInfo?> CheckAsync(bool force = false, CancellationToken ct = default)
        {
            if (!force && !Due) return null;
            try
            {
                var info = await _api.LatestUpdateAsync(ct);
                // The check is recorded only after the call returns, even when there is no
                // release, so a failed call leaves the check due for the next attempt.
                _state.LastUpdateCheck = _clock();
                _state.Save();
                return info is not null && IsNewer(info.Version, _api.CurrentVersion) ? info : null;
            }
            catch (Exception e) when (e is ApiException or ApiOfflineException)
            {
                // Only API and offline failures are swallowed; cancellation and other exceptions
                // still propagate.
                return null;
            }
        }

        /// <summary>
        /// Version comparison is numeric, not lexical (<c>"0.10.0"</c> is newer than
        /// <c>"0.9.1"</c>).
        /// </summary>
        public static bool IsNewer(string candidate, string current)
        {
            var a = Parse(candidate);
            var b = Parse(current);
            // Version.TryParse needs two to four numeric parts, so "7" alone yields null and falls
            // through to the string comparison.
            if (a is not null && b is not null) return a > b;
            // Not semver at all: any change is an update.
            return !string.Equals(candidate, current, StringComparison.OrdinalIgnoreCase);
        }

        internal static Version? Parse(string v)
        {
            // This drops prerelease and build tags and a leading v, so "v1.2.0-beta" parses as
            // 1.2.0 and ranks equal to release 1.2.0.
            var core = v.Split('-', '+')[0].TrimStart('v', 'V');
            return Version.TryParse(core, out var parsed) ? parsed : null;
        }
    }
}
