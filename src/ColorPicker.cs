namespace DraveNor;

// A screen dropper: the whole desktop is copied once, and while that copy is up a magnifier follows the
// cursor, the exact pixel under it is shown, and a click takes what you saw.
sealed class ColorPicker : Form
{
    readonly Bitmap _shot;
    readonly Rectangle _all;
    Point _at;
    public string? Hex;

    ColorPicker()
    {
        _all = SystemInformation.VirtualScreen;
        _shot = new Bitmap(_all.Width, _all.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        // The desktop is copied before the form appears, so the form itself never shows up in the
        // picture.
        using (var g = Graphics.FromImage(_shot)) g.CopyFromScreen(_all.Location, Point.Empty, _all.Size);
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        Bounds = _all;
        TopMost = true;
        ShowInTaskbar = false;
        Cursor = Cursors.Cross;
        DoubleBuffered = true;
        KeyPreview = true;
        MouseMove += (_, e) => { _at = e.Location; Invalidate(); };
        // The form covers the whole virtual screen at its origin, so form coordinates index the
        // bitmap directly; clamping guards the edge pixels.
        MouseDown += (_, e) => { var c = _shot.GetPixel(Math.Clamp(e.X, 0, _shot.Width - 1), Math.Clamp(e.Y, 0, _shot.Height - 1)); Hex = $"#{c.R:X2}{c.G:X2}{c.B:X2}"; Close(); };
        KeyDown += (_, e) => { if (e.KeyCode == Keys.Escape) Close(); };
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.DrawImageUnscaled(_shot, 0, 0);
        const int cell = 11, n = 10;                                    // 11 by 11 pixels around the cursor, each drawn 10 times larger
        var size = cell * n;
        var box = new Rectangle(_at.X + 24, _at.Y + 24, size, size);
        if (box.Right > Width) box.X = _at.X - 24 - size;               // shows on whichever side has room
        // 26 extra leaves room for the 22-pixel colour label drawn beneath the box plus its
        // 4-pixel gap.
        if (box.Bottom > Height - 26) box.Y = _at.Y - 24 - size - 26;
        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
        // Half pixel offset together with nearest-neighbour keeps each source pixel a sharp
        // 10-by-10 square, not smeared across its neighbours.
        g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;
        g.DrawImage(_shot, box, new Rectangle(_at.X - cell / 2, _at.Y - cell / 2, cell, cell), GraphicsUnit.Pixel);
        g.DrawRectangle(Pens.White, box);
        // cell / 2 * n is 5 * 10 = 50, which frames the centre cell, the one that matches _at.
        g.DrawRectangle(Pens.Black, box.X + cell / 2 * n, box.Y + cell / 2 * n, n, n);  // the pixel that will be taken
        var color = _shot.GetPixel(Math.Clamp(_at.X, 0, _shot.Width - 1), Math.Clamp(_at.Y, 0, _shot.Height - 1));
        var tag = new Rectangle(box.X, box.Bottom + 4, size, 22);
        using (var back = new SolidBrush(Color.FromArgb(230, 20, 20, 24))) g.FillRectangle(back, tag);
        using var swatch = new SolidBrush(color);
        g.FillRectangle(swatch, tag.X + 4, tag.Y + 4, 14, 14);
        g.DrawString($"#{color.R:X2}{color.G:X2}{color.B:X2}", Font, Brushes.White, tag.X + 24, tag.Y + 4);
    }

    protected override void Dispose(bool disposing) { if (disposing) _shot.Dispose(); base.Dispose(disposing); }

    public static string? Pick(IWin32Window owner)
    {
        using var dlg = new ColorPicker();
        dlg.ShowDialog(owner);                       // a click or Escape both close it; what was taken is Hex, Escape leaves it null
        return dlg.Hex;
    }
}
