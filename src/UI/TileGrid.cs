/*
 * Lays assets out as square thumbnails in columns that stretch to the control's width, each with
 * two label lines beneath it, and paints only the rows inside the clip rectangle. A missing
 * thumbnail is requested on paint, with Invalidate as the callback, so the tile repaints once it
 * arrives. A primary press only records the tile in _press. Moving more than 4 px then starts a
 * drag session for a non-folder. Releasing over the same folder tile raises FolderOpened instead.
 * _hover drives both the accent outline and the tooltip.
 */
using AssetLibrary.Doc;
using AssetLibrary.Sources;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using System.Diagnostics;

namespace AssetLibrary.UI;

/// Virtualised tile grid: thumbnails load lazily and dragging a tile hands the asset to a drag session.
internal class TileGrid : Drawable
{
    /// <summary>
    /// Tile order follows list order: item i sits at row i / Cols, column i % Cols.
    /// </summary>
    public readonly List<Asset> Items = [];

    private const int MinTile = 104;   // wide enough for readable names
    private const int Gap = 8;
    private const int LabelH = 30;     // a name line + a source line

    private readonly Font _font = SystemFonts.Default(8), _bold = SystemFonts.Bold(8);

    public Func<Asset, bool>? CanDrag;

    public event Action<CategoryPath>? FolderOpened;

    private Asset? _press, _hover;
    private PointF _pressAt;

    public TileGrid()
    {
        // An arrow, not Eto's default text-beam: this is a picture grid, pointing at a
        // name shouldn't look like you can edit it.
        Cursor = Cursors.Arrow;
    }

    /// <summary>
    /// Example: Width 500 gives Cols = 492 / 112 = 4, TileW = (500 - 40) / 4 = 115, and RowH = 115
    /// + 30 + 8 = 153.
    /// </summary>
    private int Cols => Math.Max(1, (Width - Gap) / (MinTile + Gap));
    private int TileW => Math.Max(MinTile, (Width - Gap * (Cols + 1)) / Cols);
    private int RowH => TileW + LabelH + Gap;

    /// <summary>
    /// Rounds the row count up: 9 items in 4 columns make 3 rows, so 3 * 153 + 8 = 467. An empty
    /// list is 0 rather than a lone gap.
    /// </summary>
    public int ContentHeight => Items.Count == 0 ? 0 : ((Items.Count + Cols - 1) / Cols) * RowH + Gap;

    /// <summary>
    /// Only the square image area; the label lines are drawn below r.Bottom.
    /// </summary>
    private RectangleF TileRect(int i) =>
        new(Gap + (i % Cols) * (TileW + Gap), Gap + (i / Cols) * RowH, TileW, TileW);

    private Asset? HitTest(PointF p)
    {
        if (Width <= 0) return null;
        // The gap after a tile and the strip left of the first column both map to a valid column
        // or row, because the int cast truncates toward zero. That is why the final Contains check
        // is needed.
        int col = (int)((p.X - Gap) / (TileW + Gap));
        int row = (int)((p.Y - Gap) / RowH);
        int i = row * Cols + col;
        if (col < 0 || col >= Cols || row < 0 || i >= Items.Count) return null;
        var r = TileRect(i);
        r.Height += LabelH;            // the whole tile including its label is clickable
        return r.Contains(p) ? Items[i] : null;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        var bg = Theme.Background;                 // the page's own colour, not the stock panel grey
        g.Clear(bg);
        if (Width <= 0) return;

        var tile = Theme.Tile;
        var text = Theme.Text;
        var dim = Theme.Dim;
        var accent = Theme.Accent;

        var font = _font;
        // Clip edges are turned into whole rows, one extra row past the bottom covers the top gap
        // offset. With a clip of 0..300 and RowH 153, first = 0 and last = 7. With no items last
        // is -1, so nothing is drawn.
        int first = Math.Max(0, (int)(e.ClipRectangle.Top / RowH) * Cols);
        int last = Math.Min(Items.Count - 1, ((int)(e.ClipRectangle.Bottom / RowH) + 1) * Cols - 1);

        for (int i = first; i <= last; i++)
        {
            var a = Items[i];
            var r = TileRect(i);
            g.FillRectangle(tile, r);
            // A category you haven't opened is its own tile — a big pictogram instead of
            // being a grey box where a preview's unavailable.
            if (a.FolderPath is { Sub: null } cat && Pictograms.Has(cat.Category))
            {
                // The pictogram is 42% of the tile width, centred in the square.
                int s = (int)(r.Width * 0.42f);
                var icon = Pictograms.Get(cat.Category, text, s);
                if (icon != null)
                    g.DrawImage(icon, r.X + (r.Width - s) / 2f, r.Y + (r.Height - s) / 2f, s, s);
                if (a == _hover)
                    g.DrawRectangle(accent, r.X + .5f, r.Y + .5f, r.Width - 1, r.Height - 1);
                DrawClipped(g, _bold, text, a.Name, r.X, r.Bottom + 2, r.Width);
                DrawClipped(g, font, dim, a.Author ?? "", r.X, r.Bottom + 15, r.Width);
                continue;
            }
            if (a.Thumb is { } img)
            {
                var s = img.Size;
                // Max picks the scale that covers the tile, and the excess is cropped evenly. A
                // 200×100 image on a 115 tile gives sc = 1.15 and src = (50, 0, 100, 100), which
                // is the centre square.
                float sc = Math.Max(r.Width / s.Width, r.Height / s.Height);
                var src = new RectangleF((s.Width - r.Width / sc) / 2, (s.Height - r.Height / sc) / 2,
                    r.Width / sc, r.Height / sc);
                g.DrawImage((Image)img, src, r);   // crop to fill, like Windows thumbnails
            }
            else Thumbs.Request(a, Invalidate);

            if (a == _hover)
                g.DrawRectangle(accent, r.X + .5f, r.Y + .5f, r.Width - 1, r.Height - 1);

            if (a.IsFolder)
            {
                DrawFolderBadge(g, r, accent);
                DrawClipped(g, _bold, text, a.Name, r.X, r.Bottom + 2, r.Width);
                DrawClipped(g, font, dim, a.Author ?? "", r.X, r.Bottom + 15, r.Width);
            }
            else
            {
                if (Licenses.IsRestricted(a.License))
                    g.FillEllipse(Color.FromArgb(245, 196, 40), r.X + 5, r.Y + 5, 8, 8);   // amber: look before you use it
                var state = Downloads.Get(a);
                if (state != null)
                {
                    // Clamping to at least 3% keeps a visible sliver before any progress is
                    // reported.
                    if (!state.Task.IsCompleted)
                    {
                        var bar = new RectangleF(r.X, r.Bottom - 4, r.Width, 4);    // the bar starts empty, it doesn't flash then fill
                        g.FillRectangle(new Color(Colors.Black, .5f), bar);
                        bar.Width *= (float)Math.Clamp(state.Progress, .03, 1);
                        g.FillRectangle(accent, bar);
                    }
                    else
                        g.FillEllipse(state.Task.IsCompletedSuccessfully ? Color.FromArgb(60, 190, 90) : Color.FromArgb(230, 70, 60),
                            r.Right - 13, r.Y + 5, 8, 8);
                }
                DrawClipped(g, font, text, a.Name, r.X, r.Bottom + 2, r.Width);
                DrawClipped(g, font, dim, a.Source.Name, r.X, r.Bottom + 15, r.Width);
            }
        }
    }

    /// A small folder shape in the tile's corner, marking tiles that open rather than place.
    private static void DrawFolderBadge(Graphics g, RectangleF r, Color accent)
    {
        float x = r.X + 6, y = r.Y + 6;
        // A little backing so the badge is legible over renders and CAD geometry alike.
        g.FillRectangle(new Color(Colors.Black, .45f), x - 3, y - 3, 28, 22);
        g.FillRectangle(accent, x, y, 9, 4);
        g.FillRectangle(accent, x, y + 3, 22, 13);
    }

    /// <summary>
    /// Shortens text to the longest prefix that still fits with an ellipsis.
    /// </summary>
    private static void DrawClipped(Graphics g, Font font, Color color, string s, float x, float y, float width)
    {
        if (string.IsNullOrEmpty(s)) return;
        if (font.MeasureString(s).Width > width)
        {
            // Binary search on prefix length. mid rounds up, so lo = mid always advances and the
            // loop ends. If nothing fits, lo stays 0 and only "…" is drawn.
            int lo = 0, hi = s.Length;
            while (lo < hi)
            {
                int mid = (lo + hi + 1) / 2;
                if (font.MeasureString(s[..mid] + "…").Width <= width) lo = mid; else hi = mid - 1;
            }
            s = s[..lo] + "…";
        }
        g.DrawText(font, color, x, y, s);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        var hit = HitTest(e.Location);
        // A press only arms a drag or a folder open; OnMouseMove and OnMouseUp decide which
        // happens.
        if (e.Buttons == MouseButtons.Primary && hit != null)
        {
            _press = hit;
            _pressAt = e.Location;
            e.Handled = true;
            return;
        }
        // Right-clicking a folder tile shows no menu.
        if (e.Buttons == MouseButtons.Alternate && hit != null && !hit.IsFolder)
        {
            ShowMenu(hit, e.Location);
            e.Handled = true;
        }
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        // The 4 px threshold keeps a plain click from becoming a drag.
        if (_press != null && !_press.IsFolder && e.Buttons == MouseButtons.Primary && (e.Location - _pressAt).Length > 4)
        {
            var pressed = _press;
            // Cleared before CanDrag, so a refused drag is not asked again on every move until the
            // next press.
            _press = null;
            if (CanDrag?.Invoke(pressed) == false) return;

            Cursor = Cursors.Crosshair;
            // The cursor comes back to an arrow even if Run throws. Invalidate then shows any
            // download state Run started.
            try { DragSession.Run(pressed); }
            finally { Cursor = Cursors.Arrow; }
            Invalidate();
            return;
        }
        var over = HitTest(e.Location);
        // The tooltip is rebuilt only when the hovered tile changes, not on every move.
        if (over != _hover)
        {
            _hover = over;
            ToolTip = over == null ? null
                : over.IsFolder ? $"Open {over.FolderPath}"
                : $"{over.Name}\n{over.Author} · {over.License} · {over.Source.Name}" +
                  (Licenses.IsRestricted(over.License) ? "\n● License limits use (e.g. no commercial use) — check before using it in client work" : "") +
                  (string.IsNullOrEmpty(over.Info) ? "" : "\n" + over.Info) +
                  "\nDrag into a viewport to place it.";
            Invalidate();
        }
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        var pressed = _press;
        _press = null;
        // A folder opens only when press and release land on the same tile; dragging off cancels
        // it.
        if (pressed?.FolderPath is { } path && HitTest(e.Location) == pressed)
        {
            // Dropping _hover means the next move sees a change, so the highlight and tooltip are
            // set afresh.
            _hover = null;
            FolderOpened?.Invoke(path);
        }
    }

    /// A platform drag session swallows the mouse, so a drag straight off a tile would
    /// leave it highlighted as if still hovered.
    protected override void OnMouseLeave(MouseEventArgs e)
    {
        base.OnMouseLeave(e);
        if (_hover == null) return;
        _hover = null;
        Invalidate();
    }

    private void ShowMenu(Asset a, PointF at)
    {
        var menu = new ContextMenu();
        // The label is chosen by an http prefix, but both cases go through Open.
        var open = new ButtonMenuItem { Text = a.PageUrl?.StartsWith("http") == true ? "Open web page" : "Show in Explorer" };
        open.Click += (_, _) => Open(a.PageUrl);
        menu.Items.Add(open);

        var st = Downloads.Get(a);
        // Completed: show the files at Task.Result. Absent or faulted: offer a download. Still
        // running: neither item is added.
        if (st?.Task.IsCompletedSuccessfully == true)
        {
            var show = new ButtonMenuItem { Text = "Show downloaded files" };
            show.Click += (_, _) => Open(st.Task.Result);
            menu.Items.Add(show);
        }
        else if (st == null || st.Task.IsFaulted)
        {
            var dl = new ButtonMenuItem { Text = "Download now" };
            // CanDrag also gates downloads; when it is null, the download goes ahead.
            dl.Click += (_, _) => { if (CanDrag?.Invoke(a) ?? true) Downloads.Ensure(a); Invalidate(); };
            menu.Items.Add(dl);
        }
        menu.Show(this, at);
    }

    public static void Open(string? target)
    {
        if (string.IsNullOrEmpty(target)) return;
        try
        {
            // An existing file opens Explorer with it selected. Anything else goes to the shell,
            // such as a URL or a folder. Failures are only reported on the Rhino command line.
            if (File.Exists(target)) Process.Start("explorer.exe", "/select,\"" + target + "\"");
            else Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
        }
        catch (Exception e) { RhinoApp.WriteLine("Asset Library: can't open " + target + ": " + e.Message); }
    }
}
