using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace Datalogger_SIM;

/// <summary>
/// A round gauge: a gray track circle and, over it, a clockwise arc from the top that covers the
/// share value / MaxValue of the circle.
/// </summary>
public class Circular_Control : Control
{
    public static readonly StyledProperty<double> MaxValueProperty =
        AvaloniaProperty.Register<Circular_Control, double>(nameof(MaxValue), 100);

    private double _value;

    public double MaxValue
    {
        get => GetValue(MaxValueProperty);
        set => SetValue(MaxValueProperty, value);
    }

    /// <summary>
    /// Shows value against MaxValue; values past either end are drawn at that end.
    /// </summary>
    public void SetGaugeValue(double value)
    {
        _value = value;
        InvalidateVisual();
    }

    public override void Render(DrawingContext context)
    {
        const double thickness = 12;
        double radius = (Math.Min(Bounds.Width, Bounds.Height) - thickness) / 2;
        if (radius <= 0) return;
        var center = new Point(Bounds.Width / 2, Bounds.Height / 2);
        context.DrawEllipse(null, new Pen(Brushes.LightGray, thickness), center, radius, radius);

        double share = MaxValue > 0 ? Math.Clamp(_value / MaxValue, 0, 1) : 0;
        if (share <= 0) return;
        var arcPen = new Pen(Brushes.DodgerBlue, thickness);
        if (share >= 1)
        {
            context.DrawEllipse(null, arcPen, center, radius, radius);
            return;
        }
        double angle = share * 2 * Math.PI;
        var geometry = new StreamGeometry();
        using (var g = geometry.Open())
        {
            g.BeginFigure(new Point(center.X, center.Y - radius), false);
            g.ArcTo(new Point(center.X + radius * Math.Sin(angle), center.Y - radius * Math.Cos(angle)),
                new Size(radius, radius), 0, share > 0.5, SweepDirection.Clockwise);
            g.EndFigure(false);
        }
        context.DrawGeometry(null, arcPen, geometry);
    }
}
