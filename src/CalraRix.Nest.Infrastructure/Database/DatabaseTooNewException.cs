namespace CalraRix.Nest.Infrastructure.Database;

/// <summary>
/// Thrown when nest.db was created by a newer app than this build: the schema version
/// recorded in the database is higher than this build supports.
/// </summary>
public sealed class DatabaseTooNewException : Exception
{
    public int DatabaseVersion { get; }

    public int SupportedVersion { get; }

    /// <summary>
    /// The message is meant for users, so it names the app and tells them to update rather than
    /// giving technical detail.
    /// </summary>
    public DatabaseTooNewException(int databaseVersion, int supportedVersion)
        : base($"This library was created by a newer version of Nest (database schema {databaseVersion}; " +
               $"this version supports up to {supportedVersion}). Update Nest to open it.")
    {
        DatabaseVersion = databaseVersion;
        SupportedVersion = supportedVersion;
    }
}
