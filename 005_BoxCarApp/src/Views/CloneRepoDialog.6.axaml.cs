using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;

namespace BoxCar.App.Views;

/// <summary>
/// Dialog for cloning a repository.
/// </summary>
public partial class CloneRepoDialog : Window
{
    /// <summary>
    /// Lays the scope tags out in a horizontally wrapping panel.
    /// </summary>
    private static readonly ITemplate<Panel?> ScopesPanelTemplate =
        new FuncTemplate<Panel?>(() => new WrapPanel { Orientation = Orientation.Horizontal });

    /// <summary>
    /// Shows a single scope as a small bordered tag.
    /// </summary>
    private static readonly IDataTemplate ScopeItemTemplate =
        new FuncDataTemplate<object?>((_, _) => CreateScopeItem());

    /// <summary>
    /// Builds a fresh tag for every item, so no control is shared between list entries; the data
    /// argument is ignored because the text comes from the inherited data context.
    /// </summary>
    private static Control CreateScopeItem()
    {
        var border = new Border { Classes = { "scope" } };
        var text = new TextBlock();
        border.Child = text;
        // An empty binding takes the whole data context, so each scope item itself becomes the tag
        // text.
        text.Bind(TextBlock.TextProperty, new Binding());
        text.Classes.Add("mono");
        text.Classes.Add("muted");
        // Bound through the resource observable, so the size follows the "Font.Size.Micro"
        // resource from wherever the tag ends up in the tree, and updates if that resource
        // changes.
        text.Bind(TextBlock.FontSizeProperty, text.GetResourceObservable("Font.Size.Micro"));
        return border;
    }
}
