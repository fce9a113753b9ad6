/*
 * Drives the real MainWindow on Avalonia's headless platform against a NestComposition opened in a
 * temporary folder. Each test seeds two imported text files, one tagged "tax" and flagged for
 * review, builds the view model, shows the window, and inspects the visual tree for rows, texts,
 * images and controls. Work is marshalled through one shared headless session, and
 * Dispatcher.UIThread.RunJobs flushes pending layout and binding between steps. Dispose deletes
 * the temporary folder.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using CalraRix.Nest.Desktop.ViewModels;
using CalraRix.Nest.Desktop.Views;
using CalraRix.Nest.Domain.Documents;
using CalraRix.Nest.Infrastructure.Composition;

namespace CalraRix.Nest.Desktop.Tests;

public sealed class DesktopTests : IDisposable
{
    /// <summary>
    /// One headless session is shared by all tests. It is started from this test type, whose
    /// BuildAvaloniaApp configures App on the headless platform.
    /// </summary>
    private static readonly HeadlessUnitTestSession Session = HeadlessUnitTestSession.StartNew(typeof(DesktopTests));

    /// <summary>
    /// A new temporary folder is created for each test instance, and Dispose removes it.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("calrarix-desktop-").FullName;

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    [Fact]
    public Task WindowListsTheLibraryWithThumbnailsKindsAndReviewBadges() => Session.Dispatch(async () =>
    {
        using var nest = await OpenSeededAsync();
        var (window, _) = await ShowAsync(nest);

        var rows = window.GetVisualDescendants().OfType<ListBoxItem>().ToList();
        Assert.Equal(2, rows.Count);
        // Rows are matched by their view model's title; the title "Invoice March" comes from the
        // imported file name.
        var invoice = VisibleTexts(rows.Single(r => r.DataContext is DocumentListItemViewModel { Title: "Invoice March" }));
        var notes = VisibleTexts(rows.Single(r => r.DataContext is DocumentListItemViewModel { Title: "notes" }));
        Assert.Contains("TXT", invoice);
        Assert.Contains(invoice, t => t.StartsWith("files/") && t.EndsWith(".txt"));
        Assert.Contains(invoice, t => t.Contains("Electricity"));
        Assert.Contains("Needs review", invoice);
        Assert.DoesNotContain("Needs review", notes);
        Assert.DoesNotContain("Unsaved edits", invoice);
        // Each row holds exactly one Image, and its Source must be set, meaning a thumbnail was
        // loaded.
        Assert.All(rows, r => Assert.NotNull(r.GetVisualDescendants().OfType<Image>().Single().Source));
        window.Close();
        // Dispatch needs a result value, so the lambda returns true.
        return true;
    }, CancellationToken.None);

    [Fact]
    public Task AddedTagShowsUnsavedUntilSavedAndIsStored() => Session.Dispatch(async () =>
    {
        // This composition is not held by a using declaration because it must be disposed
        // explicitly before the same database is reopened further down.
        var nest = await OpenSeededAsync();
        var (window, viewModel) = await ShowAsync(nest);
        var row = viewModel.Documents.Single(d => d.Title == "notes");
        window.GetVisualDescendants().OfType<ListBox>().Single().SelectedItem = row;
        // RunJobs lets the selection change reach the detail view before it is looked up.
        Dispatcher.UIThread.RunJobs();

        var detail = window.GetVisualDescendants().OfType<DocumentDetailView>().Single();
        var box = detail.GetVisualDescendants().OfType<AutoCompleteBox>().Single();
        // The suggestion list fills asynchronously, so the test waits until the seeded "tax" tag
        // is among the names.
        await WaitForAsync(() => box.ItemsSource is IEnumerable<string> names && names.Contains("tax"));
        box.Focus();

        // Whitespace-only input adds no tag and does not mark the document as edited.
        box.Text = "  ";
        window.KeyPress(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, null);
        Assert.Empty(row.Tags);
        Assert.False(row.HasUnsavedEdits);

        box.Text = "garden";
        window.KeyPress(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, null);
        // Entering the same tag a second time still leaves a single "garden".
        box.Text = "garden";
        window.KeyPress(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, null);
        Dispatcher.UIThread.RunJobs();
        Assert.Equal(["garden"], row.Tags);
        Assert.Contains("garden", VisibleTexts(detail));
        var listRow = window.GetVisualDescendants().OfType<ListBoxItem>().Single(r => r.DataContext == row);
        Assert.Contains("Unsaved edits", VisibleTexts(listRow));

        // The Save button's command is run directly, and saving finishes asynchronously, so the
        // test waits for the unsaved flag to clear.
        detail.GetVisualDescendants().OfType<Button>().Single(b => b.Content is "Save").Command!.Execute(null);
        await WaitForAsync(() => !row.HasUnsavedEdits);
        Dispatcher.UIThread.RunJobs();
        Assert.DoesNotContain("Unsaved edits", VisibleTexts(listRow));
        window.Close();
        nest.Dispose();

        // A fresh composition on the same files shows the new tag was stored, listed alongside the
        // seeded "tax".
        using var reopened = await OpenAsync();
        Assert.Equal(["garden", "tax"], await reopened.Documents.GetAllTagNamesAsync());
        return true;
    }, CancellationToken.None);

    private Task<NestComposition> OpenAsync()
        => NestComposition.OpenAsync(Path.Combine(_dir, "library"), Path.Combine(_dir, "app.db"));

    private async Task<NestComposition> OpenSeededAsync()
    {
        var nest = await OpenAsync();
        var invoicePath = Path.Combine(_dir, "Invoice March.txt");
        var notesPath = Path.Combine(_dir, "notes.txt");
        await File.WriteAllTextAsync(invoicePath, "Electricity invoice for March, due in April.");
        await File.WriteAllTextAsync(notesPath, "Garden plans for the spring.");
        var invoice = (await nest.Import.ExecuteAsync(invoicePath)).Document;
        await nest.Import.ExecuteAsync(notesPath);
        // The invoice gets the "tax" tag and the needs-review flag. The notes document keeps its
        // defaults, so only one row shows a review badge.
        await nest.UpdateMetadata.ExecuteAsync(invoice.Id, invoice.Metadata with { Tags = [new Tag("tax")] }, needsReview: true);
        return nest;
    }

    private static async Task<(MainWindow, MainWindowViewModel)> ShowAsync(NestComposition nest)
    {
        var viewModel = new MainWindowViewModel(nest);
        await viewModel.LoadAsync();
        var window = new MainWindow { DataContext = viewModel };
        window.Show();
        Dispatcher.UIThread.RunJobs();
        return (window, viewModel);
    }

    /// <summary>
    /// Collects the text of TextBlocks that are effectively visible and have text, so hidden badges
    /// do not count.
    /// </summary>
    private static List<string> VisibleTexts(Visual root)
        => root.GetVisualDescendants().OfType<TextBlock>()
            .Where(t => t.IsEffectivelyVisible && t.Text is not null).Select(t => t.Text!).ToList();

    private static async Task WaitForAsync(Func<bool> condition)
    {
        // Polls up to 200 times at 25 ms intervals, about five seconds in all.
        for (var i = 0; i < 200 && !condition(); i++)
        {
            await Task.Delay(25);
        }

        // The final check makes a timeout fail the test instead of returning quietly.
        Assert.True(condition());
    }

    public void Dispose() => Directory.Delete(_dir, recursive: true);
}
