// Stand-in for the painting part of a real Eto platform: Eto's Bitmap, Graphics, Font, SolidBrush
// and Pen handlers backed by System.Drawing (libgdiplus here), so the plug-in's painting really
// draws into bitmaps, measures text, and leaves a record of the texts it drew and where.
using System.Reflection;
using Eto.Drawing;
using SD = System.Drawing;

namespace Rhino.Runtime;

internal static class Drawing
{
    static readonly SD.Graphics Measure = SD.Graphics.FromImage(new SD.Bitmap(1, 1));

    static SD.Color C(Color c) => SD.Color.FromArgb(c.ToArgb());
    static HandlerProxy P(object widgetHandler) => (HandlerProxy)widgetHandler;
    internal static SD.Image Image(Image image) => P(image.Handler).Get<SD.Image>("SD");
    static SD.Font Font(Font font) => P(font.Handler).Get<SD.Font>("SD");
    /// <summary>
    /// Any brush other than a SolidBrush paints gray, unlike Eto's platforms, which also render
    /// gradient and texture brushes.
    /// </summary>
    static SD.Brush Brush(Brush brush) => new SD.SolidBrush(brush is SolidBrush s ? C(s.Color) : SD.Color.Gray);
    static SD.Pen Pen(Pen pen) => new(Brush(pen.Brush), pen.Thickness);

    /// <summary>The texts drawn through a graphics object, with their positions.</summary>
    internal static List<(string Text, float X, float Y)> Texts(Graphics g) => P(g.Handler).Get<List<(string, float, float)>>("Texts");

    internal static bool Special(HandlerProxy h, MethodInfo m, object[] args, out object result)
    {
        result = null;
        var sd = h.Get<object>("SD");
        var g = sd as SD.Graphics;
        switch (h.Interface.Name == "IHandler" ? h.Interface.DeclaringType.Name : h.Interface.Name, m.Name)
        {
            case ("SolidBrush", "Create"): result = args[0]; return true;
            case ("SolidBrush", "GetColor"): result = ((SolidBrush)args[0]).ControlObject; return true;
            case ("Pen", "Create"): result = ((Brush)args[0], (float)args[1]); return true;
            case ("Pen", "GetBrush"): result = (((Brush, float))((Pen)args[0]).ControlObject).Item1; return true;
            case ("Pen", "GetThickness"): result = (((Brush, float))((Pen)args[0]).ControlObject).Item2; return true;

            case ("Font", "Create"):
                var size = args[1] switch { float f => f, null => 9f, var o => (float)o };
                bool bold = args[0] is SystemFont.Bold || args.OfType<FontStyle>().Any(s => s.HasFlag(FontStyle.Bold));
                // The requested family is ignored and DejaVu Sans is always used, whereas Eto's
                // platforms create the font that was asked for.
                h.Values["SD"] = new SD.Font("DejaVu Sans", size, bold ? SD.FontStyle.Bold : SD.FontStyle.Regular, SD.GraphicsUnit.Point);
                return true;
            case ("Font", "get_Size"): result = ((SD.Font)sd).SizeInPoints; return true;
            case ("Font", "get_FamilyName"): result = ((SD.Font)sd).Name; return true;
            case ("Font", "get_FontStyle"): result = ((SD.Font)sd).Bold ? FontStyle.Bold : FontStyle.None; return true;
            case ("Font", "get_LineHeight"): result = ((SD.Font)sd).GetHeight(96); return true;
            case ("Font", "MeasureString"): result = MeasureString((SD.Font)sd, (string)args[0]); return true;

            case ("Bitmap", "Create"):
                h.Values["SD"] = args switch
                {
                    [string file] => new SD.Bitmap(file),
                    [Stream stream] => new SD.Bitmap(stream),
                    [int w, int hh, ..] => new SD.Bitmap(w, hh, SD.Imaging.PixelFormat.Format32bppArgb),
                    [Image source, int w, int hh, _] => new SD.Bitmap(Image(source), w, hh),
                    _ => throw new NotSupportedException(),
                };
                return true;
            case ("Bitmap", "get_Size"): result = new Size(((SD.Image)sd).Width, ((SD.Image)sd).Height); return true;
            case ("Bitmap", "GetPixel"): result = Color.FromArgb(((SD.Bitmap)sd).GetPixel((int)args[0], (int)args[1]).ToArgb()); return true;
            case ("Bitmap", "Save"):
                // Any image format argument is ignored and PNG is always written, unlike Eto,
                // which saves in the format passed.
                if (args[0] is Stream s) ((SD.Image)sd).Save(s, SD.Imaging.ImageFormat.Png);
                else ((SD.Image)sd).Save((string)args[0], SD.Imaging.ImageFormat.Png);
                return true;

            case ("Graphics", "CreateFromImage"):
                g = SD.Graphics.FromImage(Image((Image)args[0]));
                g.SmoothingMode = SD.Drawing2D.SmoothingMode.AntiAlias;
                g.TextRenderingHint = SD.Text.TextRenderingHint.AntiAlias;
                h.Values["SD"] = g;
                h.Values["Texts"] = new List<(string, float, float)>();
                h.Values["States"] = new Stack<SD.Drawing2D.GraphicsState>();
                return true;
            case ("Graphics", "Clear"): g.Clear(C(((SolidBrush)args[0]).Color)); return true;
            case ("Graphics", "FillRectangle"): g.FillRectangle(Brush((Brush)args[0]), F(args[1]), F(args[2]), F(args[3]), F(args[4])); return true;
            case ("Graphics", "DrawRectangle"): g.DrawRectangle(Pen((Pen)args[0]), F(args[1]), F(args[2]), F(args[3]), F(args[4])); return true;
            case ("Graphics", "FillEllipse"): g.FillEllipse(Brush((Brush)args[0]), F(args[1]), F(args[2]), F(args[3]), F(args[4])); return true;
            case ("Graphics", "DrawEllipse"): g.DrawEllipse(Pen((Pen)args[0]), F(args[1]), F(args[2]), F(args[3]), F(args[4])); return true;
            case ("Graphics", "DrawLine"): g.DrawLine(Pen((Pen)args[0]), F(args[1]), F(args[2]), F(args[3]), F(args[4])); return true;
            case ("Graphics", "DrawImage"):
                var img = Image((Image)args[0]);
                switch (args)
                {
                    case [_, RectangleF src, RectangleF dst]:
                        g.DrawImage(img, new SD.RectangleF(dst.X, dst.Y, dst.Width, dst.Height), new SD.RectangleF(src.X, src.Y, src.Width, src.Height), SD.GraphicsUnit.Pixel);
                        break;
                    case [_, float x, float y, float w, float hh]: g.DrawImage(img, x, y, w, hh); break;
                    case [_, float x, float y]: g.DrawImage(img, x, y, img.Width, img.Height); break;
                }
                return true;
            case ("Graphics", "DrawText") when args.Length == 5:
                var text = (string)args[4];
                g.DrawString(text, Font((Font)args[0]), Brush((Brush)args[1]), F(args[2]), F(args[3]));
                h.Get<List<(string, float, float)>>("Texts").Add((text, F(args[2]), F(args[3])));
                return true;
            case ("Graphics", "MeasureString"): result = MeasureString(Font((Font)args[0]), (string)args[1]); return true;
            case ("Graphics", "TranslateTransform"): g.TranslateTransform(F(args[0]), F(args[1])); return true;
            case ("Graphics", "ScaleTransform"): g.ScaleTransform(F(args[0]), F(args[1])); return true;
            case ("Graphics", "SaveTransform"): h.Get<Stack<SD.Drawing2D.GraphicsState>>("States").Push(g.Save()); return true;
            case ("Graphics", "RestoreTransform"): g.Restore(h.Get<Stack<SD.Drawing2D.GraphicsState>>("States").Pop()); return true;
            case ("Graphics", "SetClip") when args[0] is RectangleF r: g.SetClip(new SD.RectangleF(r.X, r.Y, r.Width, r.Height)); return true;
            case ("Graphics", "ResetClip"): g.ResetClip(); return true;
            case ("Graphics", "get_ClipBounds"): var cb = g.ClipBounds; result = new RectangleF(cb.X, cb.Y, cb.Width, cb.Height); return true;
            // This is a fixed ratio for 96 dpi, where Eto's platforms report the value for the
            // actual screen.
            case ("Graphics", "get_PointsPerPixel"): result = 72f / 96f; return true;
            case ("Graphics", "Flush"): g.Flush(); return true;
        }
        return false;
    }

    static float F(object o) => Convert.ToSingle(o);

    static SizeF MeasureString(SD.Font font, string text)
    {
        lock (Measure)
        {
            var s = Measure.MeasureString(text, font);
            return new SizeF(s.Width, s.Height);
        }
    }
}
