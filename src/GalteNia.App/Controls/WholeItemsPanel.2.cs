using System.Windows;
using System.Windows.Controls;

namespace GalteNia.App.Controls;

/// <summary>
/// Stacks tiles top-down and never shows a tile cut off. Tiles may have
/// variable heights, so a UniformGrid cannot be used. If there are more
/// tiles than the height allows, the rest are arranged off-panel instead
/// of being squashed into clipped half-rows.
/// </summary>
public sealed class WholeItemsPanel : Panel
{
    protected override Size MeasureOverride(Size available)
    {
        double height = 0, width = 0;
        foreach (UIElement child in InternalChildren)
        {
            // Infinite height lets each tile report its full natural height before the fit check.
            child.Measure(new Size(available.Width, double.PositiveInfinity));
            Size d = child.DesiredSize;
            // The 0.5 margin absorbs layout rounding, so a tile that fits to within half a pixel
            // is still counted.
            if (height + d.Height > available.Height + 0.5) break;
            height += d.Height;
            width = Math.Max(width, d.Width);
        }
        // The desired width never exceeds a finite available width; with infinite width the widest
        // fitted tile is used.
        return new Size(double.IsInfinity(available.Width) ? width : Math.Min(width, available.Width), height);
    }

    protected override Size ArrangeOverride(Size final)
    {
        double y = 0;
        bool overflow = false;
        foreach (UIElement child in InternalChildren)
        {
            double h = child.DesiredSize.Height;
            // Once one tile fails to fit, every later tile is parked too, even a shorter one, so
            // no gap appears.
            if (overflow || y + h > final.Height + 0.5)
            {
                overflow = true;
                // Overflow tiles are still arranged, but far above the panel so none of them is
                // shown.
                child.Arrange(new Rect(0, -100000, final.Width, h));
                continue;
            }
            child.Arrange(new Rect(0, y, final.Width, h));
            y += h;
        }
        return final;
    }
}
