/*
 * A panel for one child whose background is drawn with its top-left and bottom-right corners cut
 * off, the shape of the launcher's cards.
 */
namespace Spinlock.Ui;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

public class Chamfer : Decorator
{
    // How far each cut corner reaches along both of its edges.
    const double Cut = 14;

    public static readonly StyledProperty<IBrush?> BackgroundProperty = Border.BackgroundProperty.AddOwner<Chamfer>();

    static Chamfer() => AffectsRender<Chamfer>(BackgroundProperty);

    public IBrush? Background
    {
        get => GetValue(BackgroundProperty);
        set => SetValue(BackgroundProperty, value);
    }

    public override void Render(DrawingContext context)
    {
        var (width, height) = (Bounds.Width, Bounds.Height);
        var cut = Math.Min(Cut, Math.Min(width, height) / 2);
        Point[] corners = [new(cut, 0), new(width, 0), new(width, height - cut), new(width - cut, height), new(0, height), new(0, cut)];
        context.DrawGeometry(Background, null, new PolylineGeometry(corners, true));
    }
}
