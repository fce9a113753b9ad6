namespace CalraRix.Guard.Application.Licensing;

/// <summary>
/// The fixed, per-user location of Guard's application-state database
/// (<c>app.db</c>) and its logs folder. Not configurable.
/// </summary>
public static class AppPaths
{
    public const string Vendor = "CalraRix";
    public const string Product = "Guard";

    /// <summary>
    /// Per user, since it sits under local application data; e.g. a root of ...\CalraRix\Guard.
    /// </summary>
    public static string AppDataRoot =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData,
            Environment.SpecialFolderOption.Create), Vendor, Product);

    public static string AppStateDatabase => Path.Combine(AppDataRoot, "app.db");

    public static string LogsDirectory => Path.Combine(AppDataRoot, "logs");
}
