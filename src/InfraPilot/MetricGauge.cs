namespace InfraPilot;

sealed class MetricGauge : Control
{
    double? reading;
    public MetricGauge() { DoubleBuffered = true; }
    public void SetReading(double? value)
    {
        if (value == reading) return;
        reading = value; Invalidate();
    }
    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        using var track = new SolidBrush(UiTheme.Line);
        e.Graphics.FillRectangle(track, ClientRectangle);
        if (reading is not { } n) return;
        using var fill = new SolidBrush(UiTheme.MetricColor(n));
        e.Graphics.FillRectangle(fill, 0, 0, (int)(ClientSize.Width * Math.Clamp(n, 0, 100) / 100), ClientSize.Height);
    }
}
