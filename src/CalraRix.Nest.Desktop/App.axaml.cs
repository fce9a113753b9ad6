/*
 * Loads the app's XAML. Under the classic desktop lifetime it opens a MainWindow bound to the view
 * model that Program put on MainViewModel. When MainViewModel is null, no main window is set.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using CalraRix.Nest.Desktop.ViewModels;

namespace CalraRix.Nest.Desktop;

public partial class App : Avalonia.Application
{
    /// <summary>The loaded library the main window shows; Program sets it before the start.</summary>
    public MainWindowViewModel? MainViewModel { get; init; }

    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop && MainViewModel is not null)
        {
            desktop.MainWindow = new MainWindow { DataContext = MainViewModel };
        }

        base.OnFrameworkInitializationCompleted();
    }
}
