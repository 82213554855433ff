/*
 * Code-behind for the help view: one button hands off to the tour in MainWindow, jump buttons
 * scroll the article to a named element, and the search box filters the topic list.
 */
using System.Windows.Controls;
using System.Windows;

namespace GalteNia.App.Views;

/// <summary>
/// The manual, as a view of its own.
/// </summary>
public partial class HelpView : System.Windows.Controls.UserControl
{
    public HelpView()
    {
        InitializeComponent();
    }

    private void OnStartTour(object sender, RoutedEventArgs e)
    {
        MainWindow.StartTourFromAnywhere();
    }

    private void OnJump(object sender, RoutedEventArgs e)
    {
        // The button's Tag holds the name of the target; an unknown name or a non-element target
        // does nothing.
        if (sender is FrameworkElement source && source.Tag is string name
            && FindName(name) is FrameworkElement target)
        {
            // Asking for a region as tall as the viewport, starting at the target, scrolls the
            // target toward the top instead of barely into view.
            target.BringIntoView(new Rect(0, 0, target.ActualWidth, ArticleScroll.ViewportHeight));
        }
    }

    private void OnTopicSearch(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        var query = TopicSearch.Text.Trim();
        foreach (var button in TopicList.Children.OfType<System.Windows.Controls.RadioButton>())
        {
            var title = button.Content?.ToString() ?? "";
            // An empty query shows every topic; otherwise a case-insensitive substring match on
            // the button's text decides.
            button.Visibility = query.Length == 0 || title.Contains(query, StringComparison.CurrentCultureIgnoreCase)
                ? Visibility.Visible
                : Visibility.Collapsed;
        }
    }
}
