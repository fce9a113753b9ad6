/*
 * Builds the window's components and gives the document list an item template whose rows come from
 * BuildListItem.
 */
using Avalonia.Controls.Templates;
using CalraRix.Nest.Desktop.ViewModels;

namespace CalraRix.Nest.Desktop;

public partial class MainWindow
{
    public MainWindow()
    {
        InitializeComponent();
        DocumentList.ItemTemplate = new FuncDataTemplate<DocumentListItemViewModel>((_, _) => BuildListItem(null!));
    }
}
