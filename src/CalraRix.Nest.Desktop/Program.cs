using Avalonia;
using CalraRix.Nest.Desktop.ViewModels;
using CalraRix.Nest.Infrastructure.Composition;

namespace CalraRix.Nest.Desktop;

public static class Program
{
    /// <summary>
    /// Opens the library folder named by the first argument, or the per-user default library, and
    /// shows its documents.
    /// </summary>
    [STAThread]
    public static void Main(string[] args)
    {
        var libraryRoot = args.Length > 0
            ? args[0]
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData,
                Environment.SpecialFolderOption.Create), "CalraRix", "Nest", "Library");

        using var nest = NestComposition.OpenAsync(libraryRoot).GetAwaiter().GetResult();
        var viewModel = new MainWindowViewModel(nest);
        viewModel.LoadAsync().GetAwaiter().GetResult();

        AppBuilder.Configure(() => new App { MainViewModel = viewModel })
            .UsePlatformDetect()
            .LogToTrace()
            .StartWithClassicDesktopLifetime(args);
    }
}
