/*
 * These are shared fakes for the licensing tests. TestPolicy makes its own P-256 key pair per
 * instance, fixes the product rules and signs payloads with that key. TestClock is a settable
 * clock. MemoryTrialStore keeps trial state in memory and can be made to fail saves. ListLogger
 * records each formatted log line with its level. The policy's values (entitlement major 2,
 * schemas 1 to 2, edition "Standard", 30-day trial, one-hour rollback tolerance) drive the
 * rejection and timing cases.
 */
using System.Security.Cryptography;
using CalraRix.Licensing.Core;
using CalraRix.Licensing.Cryptography;
using Microsoft.Extensions.Logging;

namespace CalraRix.Licensing.Tests;

/// <summary>A policy over a key pair the test makes itself.</summary>
internal sealed class TestPolicy : ILicensePolicy, IDisposable
{
    public ECDsa PrivateKey { get; } = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    public string ProductName => "TestProduct";
    public int CurrentLicenseEntitlementMajor => 2;
    public int MinSupportedLicenseSchemaVersion => 1;
    public int MaxSupportedLicenseSchemaVersion => 2;
    public IReadOnlySet<string> SupportedEditions { get; } = new HashSet<string> { "Standard" };
    /// <summary>
    /// The key is read from the private key on each access, in SubjectPublicKeyInfo form and Base64
    /// encoded.
    /// </summary>
    public string PublicKeySpkiBase64 => Convert.ToBase64String(PrivateKey.ExportSubjectPublicKeyInfo());
    public TimeSpan TrialDuration => TimeSpan.FromDays(30);
    public TimeSpan ClockRollbackTolerance => TimeSpan.FromHours(1);

    /// <summary>
    /// The defaults all fit TestPolicy, so an unchanged payload validates. Each parameter lets a
    /// test push one field outside the policy.
    /// </summary>
    public static LicensePayload Payload(int schema = 1, string product = "TestProduct", string edition = "Standard",
        int major = 2, string? kind = "Perpetual", string id = "LIC-1")
        => new(schema, product, edition, major, kind, id, new DateTimeOffset(2026, 1, 2, 3, 4, 5, TimeSpan.Zero), "Ada", "ada@example.test");

    public string Issue(LicensePayload payload) => EcdsaLicenseSigner.Issue(payload, PrivateKey);

    public void Dispose() => PrivateKey.Dispose();
}

internal sealed class TestClock(DateTimeOffset now) : IClock
{
    public DateTimeOffset UtcNow { get; set; } = now;
}

internal sealed class MemoryTrialStore : ITrialStateStore
{
    public TrialState? State { get; set; }
    public bool FailSaves { get; set; }

    public Task<TrialState?> LoadAsync(CancellationToken cancellationToken = default) => Task.FromResult(State);

    public Task SaveAsync(TrialState state, CancellationToken cancellationToken = default)
    {
        // The exception is thrown before State is assigned, so a failed save leaves the previous
        // state in place.
        if (FailSaves)
        {
            throw new IOException("disk full");
        }

        State = state;
        return Task.CompletedTask;
    }
}

internal sealed class ListLogger : ILogger
{
    public List<(LogLevel Level, string Message)> Lines { get; } = new();
    public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
    public bool IsEnabled(LogLevel logLevel) => true;
    public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        => Lines.Add((logLevel, formatter(state, exception)));
}
