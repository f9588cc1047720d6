using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace IxtaTia.Views.Controls;

public partial class CyberGaugeControl : UserControl
{
    // ── ViewBox координатная система: 0 0 136 136
    // Центр дуги CX=68, CY=68, R=52
    // Длина дуги 100% = 2πR ≈ 326.73
    private const double CX = 68;
    private const double CY = 68;
    private const double R  = 52;

    public static readonly DependencyProperty ValueProperty =
        DependencyProperty.Register(nameof(Value), typeof(double),
            typeof(CyberGaugeControl),
            new FrameworkPropertyMetadata(0.0, OnValueChanged));

    public double Value
    {
        get => (double)GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }

    public CyberGaugeControl()
    {
        InitializeComponent();
        // OnValueChanged can fire before the template parts exist, and a value left at the default
        // 0 never fires it. Drawing again on Loaded covers both cases.
        Loaded += (_, _) => UpdateArc(Value);
    }

    // ── Перехват изменения Value ─────────────────────────────────────────────
    private static void OnValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is CyberGaugeControl ctrl)
            ctrl.UpdateArc((double)e.NewValue);
    }

    // ── Построение дуги ──────────────────────────────────────────────────────
    private void UpdateArc(double rawValue)
    {
        if (PART_Arc == null || PART_ArcGlow == null || PART_ValueText == null)
            return;

        // Out-of-range input is drawn as an empty or full ring; for example -5 gives 0 and 140
        // gives 100.
        double pct = Math.Clamp(rawValue, 0.0, 100.0);

        // Обновляем число в центре
        PART_ValueText.Text = ((int)Math.Round(pct)).ToString();

        // A near-zero sweep would put the end point on the start point, so the arc is cleared
        // instead.
        if (pct <= 0.001)
        {
            PART_Arc.Data = null;
            PART_ArcGlow.Data = null;
            return;
        }

        // Угол заполнения: полный круг = 360°, 100% = 360°
        double sweepDeg = pct >= 100 ? 359.9999 : (pct / 100.0) * 360.0;
        var geo = BuildArcGeometry(sweepDeg);

        // Основная дуга и свечение используют одну геометрию
        PART_Arc.Data     = geo;
        PART_ArcGlow.Data = geo;
    }

    /// <summary>
    /// Строит PathGeometry для частичной дуги по часовой стрелке от 12 часов.
    /// Дуга начинается в верхней точке (start: -90°) и идёт по часовой стрелке.
    /// </summary>
    private static PathGeometry BuildArcGeometry(double sweepDeg)
    {
        // Угол старта: верх (-90°; в WPF ось Y направлена вниз).
        double startRad = -Math.PI / 2.0;                       // -90°  (12 часов)
        // Example: a 90° sweep ends at 0 rad, at the point (120, 68), which is 3 o'clock.
        double endRad   = startRad + sweepDeg * Math.PI / 180.0; // по часовой стрелке

        double x1 = CX + R * Math.Cos(startRad);
        double y1 = CY + R * Math.Sin(startRad);
        double x2 = CX + R * Math.Cos(endRad);
        double y2 = CY + R * Math.Sin(endRad);

        // Two points and a radius allow both a short arc and a long arc. IsLargeArc selects the
        // long one once the sweep passes 180°.
        var arc = new ArcSegment
        {
            Point           = new Point(x2, y2),
            Size            = new Size(R, R),
            SweepDirection  = SweepDirection.Clockwise,
            IsLargeArc      = sweepDeg > 180,
            RotationAngle   = 0
        };

        var figure = new PathFigure { StartPoint = new Point(x1, y1), IsClosed = false };
        figure.Segments.Add(arc);

        var geo = new PathGeometry();
        geo.Figures.Add(figure);
        return geo;
    }
}
