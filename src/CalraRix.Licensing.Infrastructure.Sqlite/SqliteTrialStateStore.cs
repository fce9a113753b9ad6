/*
 * Keeps the trial start and last-seen times as a JSON object of two UTC strings under one
 * app_state key. SaveAsync writes both times in a fixed millisecond format ending in Z, using the
 * same property names that LoadAsync reads back. LoadAsync returns null in several cases: no
 * stored value, a blank value, a JSON null for either time, or any parse failure. Only the parse
 * failures are logged, as a warning.
 */
using Microsoft.Extensions.Logging;

namespace CalraRix.Licensing.Infrastructure.Sqlite;

/// <summary>
/// Persists a small JSON blob with the trial start and last-seen timestamps.
/// </summary>
public sealed class SqliteTrialStateStore : CalraRix.Licensing.Core.ITrialStateStore
{
    private const string AppStateKey = "license.trial";

    private readonly AppStateStore _appState;
    private readonly Microsoft.Extensions.Logging.ILogger<SqliteTrialStateStore> _logger;

    public SqliteTrialStateStore(AppStateStore appState, Microsoft.Extensions.Logging.ILogger<SqliteTrialStateStore> logger)
    {
        _appState = appState ?? throw new System.ArgumentNullException(nameof(appState));
        _logger = logger ?? throw new System.ArgumentNullException(nameof(logger));
    }

    public async System.Threading.Tasks.Task<CalraRix.Licensing.Core.TrialState?> LoadAsync(System.Threading.CancellationToken cancellationToken = default)
    {
        var raw = await _appState.GetAsync(AppStateKey, cancellationToken).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }

        try
        {
            using var document = System.Text.Json.JsonDocument.Parse(raw);
            var root = document.RootElement;
            // GetProperty throws when a property is absent, and GetString throws for a value that
            // is neither a string nor null; both cases end in the catch below.
            var startedRaw = root.GetProperty("trialStartedUtc").GetString();
            var seenRaw = root.GetProperty("lastSeenUtc").GetString();
            // A JSON null for either field gives null without logging a warning.
            if (startedRaw is null || seenRaw is null)
            {
                return null;
            }

            // AssumeUniversal reads a string without an offset as UTC rather than local time, and
            // AdjustToUniversal leaves the result with a zero offset.
            var trialStarted = System.DateTimeOffset.Parse(startedRaw, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal);
            var lastSeen = System.DateTimeOffset.Parse(seenRaw, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal);
            return new CalraRix.Licensing.Core.TrialState(trialStarted, lastSeen);
        }
        catch (System.Exception ex)
        {
            _logger.LogWarning(ex, "Trial state could not be read; treating as no trial state.");
            return null;
        }
    }

    public System.Threading.Tasks.Task SaveAsync(CalraRix.Licensing.Core.TrialState state, System.Threading.CancellationToken cancellationToken = default)
    {
        System.ArgumentNullException.ThrowIfNull(state);
        // Converting to UTC and appending a literal Z matches the UTC parsing in LoadAsync. The
        // format keeps only milliseconds, so finer ticks are lost on a round trip. The anonymous
        // type's member names become the JSON property names that LoadAsync looks up.
        var payload = System.Text.Json.JsonSerializer.Serialize(new
        {
            trialStartedUtc = state.TrialStartedUtc.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffZ", System.Globalization.CultureInfo.InvariantCulture),
            lastSeenUtc = state.LastSeenUtc.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffZ", System.Globalization.CultureInfo.InvariantCulture)
        });

        // The upsert replaces any earlier blob in full.
        return _appState.SetAsync(AppStateKey, payload, cancellationToken);
    }
}
