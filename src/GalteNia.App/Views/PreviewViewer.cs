/*
 * Shows the selected recovered item of a RecoverViewModel in a modal window built entirely in
 * code, and keeps it in step with the view model. Show builds the window, renders once and blocks
 * in ShowDialog; from then on each relevant PropertyChanged queues Render, which picks the body by
 * PreviewKind. For images, Render shows the inline preview at once and LoadFull swaps in a full
 * decode later, with _loadId discarding stale results. The zoom methods share _scale and the _fit
 * flag, which decides whether resizing and late-arriving bitmaps refit the image. Dragging pans
 * the scroll viewer, and keys and wheel mirror the toolbar buttons.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using GalteNia.App.Controls;
using GalteNia.App.Localization;
using GalteNia.App.ViewModels;

namespace GalteNia.App.Views;

/// <summary>
/// Move = switch the displayed item (previous/next command of the view model),
/// zoom = size within the window (image path, Ctrl+wheel or +/−, scrolls when larger).
/// Text items render in the viewer, documents use the shell preview host,
/// anything else shows a message.
/// </summary>
internal sealed class PreviewViewer
{
    private readonly RecoverViewModel _vm;
    private readonly Window _window;
    private readonly TextBlock _title;
    private readonly TextBlock _zoomText;
    private readonly StackPanel _zoomBar;
    private readonly ScrollViewer _scroll;
    private readonly Image _image;
    /// <summary>
    /// Used as a LayoutTransform, so the scroll viewer measures the scaled size and its scrollbars
    /// track the zoom.
    /// </summary>
    private readonly ScaleTransform _scale;
    private readonly ContentControl _body;
    private bool _fit = true; // keep-fit until the reviewer zooms manually
    /// <summary>
    /// Pointer position relative to _scroll at drag start; null while no drag is in progress.
    /// </summary>
    private Point? _dragFrom;
    /// <summary>
    /// Scroll offsets at drag start, from which every move is computed rather than accumulated.
    /// </summary>
    private Point _dragOffset;
    /// <summary>
    /// Bumped by each LoadFull call, so only the newest decode may reach the image.
    /// </summary>
    private int _loadId;

    private PreviewViewer(Window owner, RecoverViewModel vm)
    {
        _vm = vm;
        _title = new TextBlock
        {
            FontSize = 15,
            FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        _zoomText = new TextBlock
        {
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8, 0, 8, 0),
            MinWidth = 44,
            TextAlignment = TextAlignment.Center,
        };
        _zoomBar = new StackPanel { Orientation = Orientation.Horizontal };
        _scroll = new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Focusable = false,
        };
        // Stretch.None keeps the bitmap at its natural size, so _scale alone decides the displayed
        // size.
        _image = new Image { Stretch = Stretch.None, SnapsToDevicePixels = true };
        _scale = new ScaleTransform(1, 1);
        RenderOptions.SetBitmapScalingMode(_image, BitmapScalingMode.HighQuality);
        _image.LayoutTransform = _scale;
        _body = new ContentControl { Focusable = false };

        // Top bar: zoom, step and close docked at the flow end, the title
        // fills the rest. Navigation and zoom stay together.
        var bar = new DockPanel { Margin = new Thickness(16, 10, 10, 10), LastChildFill = true };
        var buttons = new StackPanel { Orientation = Orientation.Horizontal };
        DockPanel.SetDock(buttons, Dock.Right);
        // Zooming out by 0.8 and in by 1.25 cancel exactly, so out-then-in returns to the same
        // percentage unless a clamp intervened.
        _zoomBar.Children.Add(Button("\uE71F", Loc.T("Zoom out (−)"), () => Zoom(0.8)));
        _zoomBar.Children.Add(_zoomText);
        _zoomBar.Children.Add(Button("\uE8A3", Loc.T("Zoom in (+)"), () => Zoom(1.25)));
        _zoomBar.Children.Add(Button("\uE9A6", Loc.T("Fit to window (0)"), Fit));
        _zoomBar.Children.Add(Button("\uE71E", Loc.T("Actual size (1)"), () => SetScale(1.0)));
        _zoomBar.Children.Add(ViewerBrushes.Brush(new Border
        {
            Width = 1,
            Margin = new Thickness(8, 6, 8, 6),
        }, Border.BackgroundProperty, "BorderBrush"));
        buttons.Children.Add(_zoomBar);
        buttons.Children.Add(Button("\uE76B", Loc.T("Previous (←)"), () => Move(-1)));
        buttons.Children.Add(Button("\uE76C", Loc.T("Next (→)"), () => Move(1)));
        buttons.Children.Add(Button("\uE8BB", Loc.T("Close (Esc)"), () => _window.Close()));
        bar.Children.Add(buttons);
        bar.Children.Add(_title);

        var divider = ViewerBrushes.Brush(new Border { Height = 1 }, Border.BackgroundProperty, "BorderBrush");

        var root = new DockPanel();
        DockPanel.SetDock(bar, Dock.Top);
        DockPanel.SetDock(divider, Dock.Top);
        root.Children.Add(bar);
        root.Children.Add(divider);
        root.Children.Add(_body);

        // Without an owner the size comes from 1280x800: 1100.8 by 704; never below 720 by 520.
        _window = new Window
        {
            Owner = owner,
            Content = ViewerBrushes.Brush(new Border
            {
                BorderThickness = new Thickness(1),
                Child = root,
            }, Border.BorderBrushProperty, "BorderBrush"),
            WindowStartupLocation = owner == null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner,
            Width = Math.Max(720, (owner?.ActualWidth ?? 1280) * 0.86),
            Height = Math.Max(520, (owner?.ActualHeight ?? 800) * 0.88),
            ShowInTaskbar = false,
            Title = Loc.T("Preview"),
            ResizeMode = ResizeMode.CanResize,
            MinWidth = 520,
            MinHeight = 360,
        };
        _window.SetResourceReference(Control.BackgroundProperty, "SurfaceBrush");
        _window.SetResourceReference(Control.ForegroundProperty, "TextPrimaryBrush");
        _window.SetResourceReference(Control.FontFamilyProperty, "UiFont");
        // The owner's flow direction is copied so a right-to-left UI stays mirrored in the viewer.
        if (owner?.FlowDirection is { } flow)
        {
            _window.FlowDirection = flow;
        }

        _scroll.Content = _image;
        // Refits on resize only in keep-fit mode; after a manual zoom the chosen scale survives
        // resizing.
        _scroll.SizeChanged += (_, _) =>
        {
            if (_fit)
            {
                Fit();
            }
        };
        _scroll.PreviewMouseWheel += OnWheel;
        _image.MouseLeftButtonDown += (_, e) =>
        {
            // Measured against _scroll rather than the image, because the image itself moves while
            // scrolling.
            _dragFrom = e.GetPosition(_scroll);
            _dragOffset = new Point(_scroll.HorizontalOffset, _scroll.VerticalOffset);
            // Capturing keeps MouseMove and the button-up arriving even when the pointer leaves
            // the image.
            _image.CaptureMouse();
        };
        _image.MouseMove += (_, e) =>
        {
            // The pressed check makes a lost button-up harmless: later moves without the button do
            // nothing.
            if (_dragFrom is not { } start || e.LeftButton != MouseButtonState.Pressed)
            {
                return;
            }

            var now = e.GetPosition(_scroll);
            // Subtracting the delta makes content follow the pointer: dragging 50 right from
            // offset 300 scrolls to 250.
            _scroll.ScrollToHorizontalOffset(_dragOffset.X - (now.X - start.X));
            _scroll.ScrollToVerticalOffset(_dragOffset.Y - (now.Y - start.Y));
        };
        _image.MouseLeftButtonUp += (_, _) =>
        {
            _dragFrom = null;
            _image.ReleaseMouseCapture();
        };
        _window.PreviewKeyDown += OnKey;
        _vm.PropertyChanged += OnVmChanged;
        // Detaching on close stops the view model from rendering into a closed window.
        _window.Closed += (_, _) => _vm.PropertyChanged -= OnVmChanged;
    }

    public static void Show(Window owner, RecoverViewModel vm)
    {
        var viewer = new PreviewViewer(owner, vm);
        // Rendering before ShowDialog means the first item is on screen when the window opens;
        // ShowDialog then blocks until it closes.
        viewer.Render();
        viewer._window.ShowDialog();
    }

    private void OnVmChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(RecoverViewModel.PreviewKind)
            or nameof(RecoverViewModel.PreviewImage)
            or nameof(RecoverViewModel.TextPreview)
            or nameof(RecoverViewModel.PreviewDocument)
            or nameof(RecoverViewModel.Selected)
            or nameof(RecoverViewModel.PreviewMessage))
        {
            // Only display-related properties trigger a render; each is queued on the window's
            // dispatcher, so several changes in a row queue several renders.
            _window.Dispatcher.BeginInvoke(new Action(Render));
        }
    }

    /// <summary>
    /// Only the sign matters; zero counts as next.
    /// </summary>
    private void Move(int step)
    {
        if (step < 0)
        {
            _vm.PreviousCommand.Execute(null);
        }
        else
        {
            _vm.NextCommand.Execute(null);
        }
    }

    private void Render()
    {
        var item = _vm.Selected;
        _title.Text = item?.Name ?? "";
        _window.Title = item?.Name ?? Loc.T("Preview");
        // The zoom bar is hidden for every non-image kind.
        _zoomBar.Visibility = _vm.PreviewKind == PreviewKind.Image ? Visibility.Visible : Visibility.Collapsed;

        switch (_vm.PreviewKind)
        {
            case PreviewKind.Image:
                // An image without an output path falls out of the switch to the message at the
                // end.
                if (item?.Model.OutputPath is { } path)
                {
                    _body.Content = _scroll;
                    _image.Source = _vm.PreviewImage; // at once: the inline image
                    // Each new image starts in keep-fit mode, whatever zoom the previous one had.
                    _fit = true;
                    Fit();
                    LoadFull(path); // then the full resolution, without blocking the click
                    return;
                }

                break;
            case PreviewKind.Text:
                // Text items always render, even when item is null; TextView handles that.
                _body.Content = TextView(item);
                return;
            case PreviewKind.Document:
                if (_vm.PreviewDocument is { } docPath)
                {
                    _body.Content = new ShellPreviewHost { FilePath = docPath };
                    return;
                }

                break;
            case PreviewKind.Loading:
                // An empty message falls back to the localized loading text; the same fallback
                // rule applies below.
                _body.Content = Message(_vm.PreviewMessage.Length > 0 ? _vm.PreviewMessage : Loc.T("Loading…"));
                return;
        }

        _body.Content = Message(_vm.PreviewMessage.Length > 0 ? _vm.PreviewMessage : Loc.T("No preview for this item. Use ← → for the next one."));
    }

    private async void LoadFull(string path)
    {
        // Captured before the await; a second call while decoding makes this id stale.
        int id = ++_loadId;
        // The file check and decode run on a worker thread; a missing file yields null and the
        // inline preview stays.
        var bitmap = await Task.Run(() => File.Exists(path) ? RecoverViewModel.DecodeImage(path, 8000) : null);
        // Discarded if a newer load began, decoding failed, or the viewer has moved to a non-image
        // kind meanwhile; the continuation runs back on the UI thread.
        if (id != _loadId || bitmap == null || _vm.PreviewKind != PreviewKind.Image)
        {
            return;
        }

        _image.Source = bitmap;
        // In keep-fit mode the larger bitmap is refitted; otherwise the current scale factor is
        // kept and only the label is refreshed.
        if (_fit)
        {
            Fit();
        }
        else
        {
            UpdateZoomText();
        }
    }

    // The recovered text indented a little - easier on the eyes than
    // running against the window edge. Column capped at 980.
    private FrameworkElement TextView(ArtifactItem? item)
    {
        var stack = new StackPanel
        {
            Margin = new Thickness(28, 20, 28, 28),
            MaxWidth = 980,
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        // The note appears only when non-empty, above the text in a dimmer brush.
        if (_vm.PreviewNote.Length > 0)
        {
            stack.Children.Add(ViewerBrushes.Brush(new TextBlock
            {
                Text = _vm.PreviewNote,
                TextWrapping = TextWrapping.Wrap,
                FontSize = 13,
                Margin = new Thickness(0, 0, 0, 12),
            }, TextBlock.ForegroundProperty, "TextTertiaryBrush"));
        }
        // Read-only but still a TextBox, so the text can be selected and copied.
        var box = new TextBox
        {
            Text = _vm.TextPreview,
            TextWrapping = TextWrapping.Wrap,
            IsReadOnly = true,
            BorderThickness = new Thickness(0),
            Background = Brushes.Transparent,
            FontSize = 15,
            Padding = new Thickness(0),
            IsReadOnlyCaretVisible = false,
        };
        box.SetResourceReference(Control.ForegroundProperty, "TextPrimaryBrush");
        AutomationNameOf(box, Loc.T("Text of the selected item"));
        stack.Children.Add(box);
        // Details are appended as one "Key: Value" line each, the key in semibold.
        if (item?.HasDetails == true)
        {
            var details = new StackPanel { Margin = new Thickness(0, 16, 0, 0) };
            foreach (var pair in item.Details)
            {
                var line = new TextBlock
                {
                    TextWrapping = TextWrapping.Wrap,
                    FontSize = 13,
                    Margin = new Thickness(0, 0, 0, 4),
                };
                line.Inlines.Add(new Run(pair.Key + ": ") { FontWeight = FontWeights.SemiBold });
                line.Inlines.Add(new Run(pair.Value));
                line.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondaryBrush");
                details.Children.Add(line);
            }

            stack.Children.Add(details);
        }

        // Wrapped in its own scroll viewer so long text scrolls vertically inside the body.
        return new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = stack,
            Focusable = false,
        };
    }

    private static TextBlock Message(string text)
    {
        return ViewerBrushes.Brush(new TextBlock
        {
            Text = text,
            FontSize = 14,
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center,
            MaxWidth = 420,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        }, TextBlock.ForegroundProperty, "TextSecondaryBrush");
    }

    // Keep-fit: the whole photo visible in the window, centred. Never blows
    // a small image up (no jagged upscaling).
    private void Fit()
    {
        // Returns early with no bitmap, a zero-width one, or a scroll viewer not yet laid out; the
        // SizeChanged handler calls Fit again once it has a size.
        if (_image.Source is not BitmapSource bitmap || bitmap.PixelWidth == 0 || _scroll.ActualWidth <= 0)
        {
            return;
        }

        // Setting the flag here lets the 0 key and the fit button re-enter keep-fit mode.
        _fit = true;
        // Uses DIP sizes with a 4-unit margin: a 996x696 viewer area around a 2000x1000 image
        // gives min(0.496, 0.692) = 0.496, shown as "50 %"; a 400x300 image gives more than 1 and
        // is capped at 1.
        double s = Math.Min((_scroll.ActualWidth - 4) / bitmap.Width, (_scroll.ActualHeight - 4) / bitmap.Height);
        ApplyScale(Math.Min(1.0, Math.Max(0.02, s)));
    }

    private void SetScale(double s)
    {
        _fit = false;
        ApplyScale(s);
    }

    private void Zoom(double factor)
    {
        _fit = false;
        // Multiplies the current scale and clamps to 2%–1600%: 1.0 × 1.25 = 1.25, while 16 × 1.25
        // stays 16.
        ApplyScale(Math.Clamp(_scale.ScaleX * factor, 0.02, 16.0));
    }

    private void ApplyScale(double s)
    {
        _scale.ScaleX = _scale.ScaleY = s;
        _image.HorizontalAlignment = HorizontalAlignment.Center;
        _image.VerticalAlignment = VerticalAlignment.Center;
        // Drag cursor only when zoomed beyond the window width.
        _image.Cursor = s * ((_image.Source as BitmapSource)?.Width ?? 0) > _scroll.ActualWidth ? Cursors.SizeAll : Cursors.Arrow;
        UpdateZoomText();
    }

    private void UpdateZoomText()
    {
        // Rounded to whole percent; empty when no bitmap is shown.
        _zoomText.Text = _image.Source is BitmapSource ? $"{_scale.ScaleX * 100:0} %" : "";
    }

    // Ctrl + wheel on an image zooms; a plain wheel scrolls as usual.
    private void OnWheel(object? sender, MouseWheelEventArgs e)
    {
        // Acts only while the image body is shown and Ctrl is held; otherwise the event stays
        // unhandled and the scroll viewer scrolls normally.
        if (_body.Content != _scroll || (Keyboard.Modifiers & ModifierKeys.Control) == 0)
        {
            return;
        }

        // PreviewMouseWheel tunnels, so marking it handled keeps the scroll viewer from also
        // scrolling; 1.15 and 1/1.15 cancel each other.
        Zoom(e.Delta > 0 ? 1.15 : 1 / 1.15);
        e.Handled = true;
    }

    /// <summary>
    /// Attached to the window's tunnelling PreviewKeyDown, so it sees keys before the focused
    /// control does.
    /// </summary>
    private void OnKey(object? sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Escape:
                _window.Close();
                break;
            case Key.Left:
                // With the text box focused, the arrows stay with it for caret and selection
                // instead of changing item.
                if (Keyboard.FocusedElement is TextBox)
                {
                    return;
                }

                Move(-1);
                break;
            case Key.Right:
                if (Keyboard.FocusedElement is TextBox)
                {
                    return;
                }

                Move(1);
                break;
            case Key.OemPlus or Key.Add:
                // Zoom keys are ignored unless the image body is shown, leaving them to whatever
                // has focus.
                if (_body.Content != _scroll)
                {
                    return;
                }

                Zoom(1.25);
                break;
            case Key.OemMinus or Key.Subtract:
                if (_body.Content != _scroll)
                {
                    return;
                }

                Zoom(0.8);
                break;
            case Key.D0 or Key.NumPad0:
                if (_body.Content != _scroll)
                {
                    return;
                }

                Fit();
                break;
            case Key.D1 or Key.NumPad1:
                if (_body.Content != _scroll)
                {
                    return;
                }

                SetScale(1);
                break;
            default:
                // Unlisted keys are left unhandled so they reach the focused control.
                return;
        }

        e.Handled = true;
    }

    /// <summary>
    /// Builds a 34x34 icon button styled by resource key; the tooltip also serves as its accessible
    /// name.
    /// </summary>
    private static Button Button(string glyph, string tip, Action click)
    {
        var button = new Button
        {
            Content = glyph,
            ToolTip = tip,
            Margin = new Thickness(4, 0, 0, 0),
            Width = 34,
            Height = 34,
        };
        button.SetResourceReference(FrameworkElement.StyleProperty, "IconButtonBare");
        AutomationNameOf(button, tip);
        button.Click += (_, _) => click();
        return button;
    }

    private static void AutomationNameOf(DependencyObject d, string name)
    {
        System.Windows.Automation.AutomationProperties.SetName(d, name);
    }
}

/// <summary>
/// Sets a theme brush by resource key as the element property, so the viewer
/// colors stay in step with the rest of the UI.
/// </summary>
internal static class ViewerBrushes
{
    /// <summary>
    /// Binds the property to the theme resource by key and returns the element, so it can be styled
    /// inline inside an initializer; the property follows later changes of that resource.
    /// </summary>
    public static T Brush<T>(this T element, DependencyProperty property, string key) where T : FrameworkElement
    {
        element.SetResourceReference(property, key);
        return element;
    }
}
