/*
 * Paints the window's backdrop: a dark carbon gradient from the top-left corner to the bottom-right,
 * behind everything else in the window.
 */
namespace Spinlock.Ui;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

public class BrandBackdrop : Control
{
    static readonly IImmutableBrush Fill = new LinearGradientBrush
    {
        StartPoint = RelativePoint.TopLeft,
        EndPoint = RelativePoint.BottomRight,
        GradientStops = { new GradientStop(Color.Parse("#1D232B"), 0), new GradientStop(Color.Parse("#0A0C0F"), 1) },
    }.ToImmutable();

    public override void Render(DrawingContext context) => context.FillRectangle(Fill, new Rect(Bounds.Size));
}
