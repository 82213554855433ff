using System.Windows;
using System.Windows.Controls;

namespace GalteNia.App.Controls;

/// <summary>
/// Stacks its children like a StackPanel, except only whole children are
/// placed: the first one that will not fit, and every one after it, are parked
/// off-screen (Arrange must not be handed less than a child asks for).
/// </summary>
public sealed class WholeItemsPanel : Panel
{
    protected override Size MeasureOverride(Size available)
    {
        var width = 0d;
        var height = 0d;

        foreach (UIElement child in InternalChildren)
        {
            // Infinite height lets each child report its full natural height.
            child.Measure(new Size(available.Width, double.PositiveInfinity));
            var desired = child.DesiredSize;
            // A half-pixel tolerance absorbs rounding: children of 60 and 40.4 both fit in 100.
            if (height + desired.Height > available.Height + 0.5)
            {
                // Stops at the first misfit, even if a later, smaller child would fit.
                break;
            }

            height += desired.Height;
            width = Math.Max(width, desired.Width);
        }

        // With unbounded width, the panel reports its widest placed child.
        return new Size(double.IsInfinity(available.Width) ? width : Math.Min(width, available.Width), height);
    }

    protected override Size ArrangeOverride(Size final)
    {
        var y = 0d;
        var cut = false;
        foreach (UIElement child in InternalChildren)
        {
            var height = child.DesiredSize.Height;
            // Once one child is cut, every later child stays cut, matching Measure.
            if (cut || y + height > final.Height + 0.5)
            {
                cut = true;
                // Parked child keeps its full desired height, never shrunk.
                child.Arrange(new Rect(0, -100000, final.Width, height));
            }
            else
            {
                child.Arrange(new Rect(0, y, final.Width, height));
                y += height;
            }
        }

        return final;
    }
}
