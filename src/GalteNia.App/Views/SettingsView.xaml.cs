using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace GalteNia.App.Views;

public partial class SettingsView {
    public SettingsView() => InitializeComponent();

    // Filter the two settings columns to rows whose words (title/sub/hint, plus extra search
    // Tag metadata on the row) contain the query; empty restores every row and hides "no matches".
    private void OnFindChanged(object sender, TextChangedEventArgs e) {
        var query = FindBox.Text.Trim();
        // The hint shows only while the query is empty.
        FindHint.Visibility = query.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        foreach (var column in new[] { LeftColumn, RightColumn })
            foreach (var stack in column.Children.OfType<StackPanel>()) {   // each stack is one section
                var any = false;
                foreach (var row in stack.Children.OfType<Border>()) {
                    // An empty query matches every row; otherwise the match is a culture-aware,
                    // case-insensitive substring test.
                    var match = query.Length == 0 || Words(row).Contains(query, System.StringComparison.CurrentCultureIgnoreCase);
                    row.Visibility = match ? Visibility.Visible : Visibility.Collapsed;
                    any |= match;
                }
                // A section stays visible only if at least one of its rows matched.
                stack.Visibility = any ? Visibility.Visible : Visibility.Collapsed;  // hide empty sections
            }
    }

    // Text inside a row: TextBlock leaves plus the row's Tag (search terms / match description).
    private static string Words(Border row) {
        // Tag text comes first so extra search terms match even when no visible text does.
        var words = new System.Text.StringBuilder(row.Tag as string ?? "");
        Collect(row, words);
        return words.ToString();
    }

    private static void Collect(DependencyObject node, System.Text.StringBuilder words) {
        // Walks the visual tree, so rows whose templates are not yet applied contribute only their
        // Tag.
        for (int i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(node); i++) {
            var child = System.Windows.Media.VisualTreeHelper.GetChild(node, i);
            if (child is TextBlock tb) words.Append(' ').Append(tb.Text);
            Collect(child, words);
        }
    }
}
