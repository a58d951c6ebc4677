namespace InfraPilot;

static class UiTheme
{
    internal static readonly Color Surface = Color.White, Paper = Color.White, Muted = Color.FromArgb(96, 110, 123),
        Red = Color.FromArgb(180, 35, 24), Amber = Color.FromArgb(170, 100, 0), Line = Color.FromArgb(212, 220, 226);
    static readonly Color Navy = Color.FromArgb(42, 57, 72), Green = Color.FromArgb(36, 105, 75), Info = Color.FromArgb(232, 240, 248);

    internal sealed class MenuColors : ProfessionalColorTable
    {
        public override Color MenuItemSelected => Info;
        public override Color MenuItemBorder => Line;
        public override Color MenuBorder => Line;
        public override Color MenuItemSelectedGradientBegin => Info;
        public override Color MenuItemSelectedGradientEnd => Info;
        public override Color MenuItemPressedGradientBegin => Info;
        public override Color MenuItemPressedGradientEnd => Info;
        public override Color ToolStripDropDownBackground => Color.White;
        public override Color ImageMarginGradientBegin => Color.White;
        public override Color ImageMarginGradientMiddle => Color.White;
        public override Color ImageMarginGradientEnd => Color.White;
    }

    internal static void Style(Button b, string role)
    {
        var (back, fore, border) = role switch
        {
            "primary" => (Navy, Color.White, Navy),
            "connect" => (Green, Color.White, Green),
            "danger" => (Color.White, Red, Red),
            "warning" => (Color.White, Amber, Amber),
            "info" => (Info, Navy, Line),
            _ => (Color.White, Navy, Line)
        };
        b.FlatStyle = FlatStyle.Flat;
        b.UseVisualStyleBackColor = false;
        b.BackColor = back;
        b.ForeColor = fore;
        b.FlatAppearance.BorderColor = border;
    }

    // Height the flow panel needs to show all its visible controls as they wrap at its current width.
    internal static int WrappedHeight(FlowLayoutPanel flow)
    {
        int width = flow.ClientSize.Width - flow.Padding.Horizontal, x = 0, row = 0, total = 0;
        foreach (Control c in flow.Controls)
        {
            if (!c.Visible) continue;
            int w = c.Width + c.Margin.Horizontal, h = c.Height + c.Margin.Vertical;
            if (x > 0 && x + w > width) { total += row; x = 0; row = 0; }
            x += w; row = Math.Max(row, h);
        }
        return total + row + flow.Padding.Vertical;
    }

    internal static Color MetricColor(double? percent) => percent switch
    {
        null => Muted,
        >= 90 => Red,
        >= 75 => Amber,
        _ => Green
    };
}
