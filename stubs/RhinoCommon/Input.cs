// Stand-in host: the user's eyes, mouse and keyboard on the front window (the top modal dialog,
// else the open panel), as command-line verbs that act only through Eto's own widgets and
// callbacks: Screen, Click, RightClick, Hover, Type, Key, Select, Fill, Scroll and Drag. Also the
// modal dialogs, message boxes and context menus that the headless platform hands over.
using System.Runtime.InteropServices;
using Eto;
using Eto.Drawing;
using Eto.Forms;

namespace Rhino.Runtime;

public static partial class Host
{
    const int VK_LBUTTON = 0x01, VK_ESCAPE = 0x1B;
    [DllImport("user32.dll")] static extern void StandInSetCursor(int x, int y);
    [DllImport("user32.dll")] static extern void StandInSetKey(int vk, int down);

    static readonly Stack<Dialog> _modal = new();
    static readonly Queue<Action> _dragSteps = new();
    static ContextMenu _menu;

    static T Callback<T>(Widget w) => HeadlessPlatform.Callback<T>(w);

    static Control Front => _modal.Count > 0 ? _modal.Peek()
        : UI.Panels.Registered.Values.Select(r => r.Instance).FirstOrDefault(c => c != null && (c.ParentWindow != null || c.Parent != null));

    /// <summary>The front window's controls, its layouts built as a shown window's would be.</summary>
    static List<Control> Controls(Control root)
    {
        if (root == null) return new();
        while ((root as Container)?.Children.OfType<DynamicLayout>().FirstOrDefault(d => !d.IsCreated) is { } layout) layout.Create();
        return new[] { root }.Concat((root as Container)?.Children ?? Enumerable.Empty<Control>()).Where(c => c.Visible).ToList();
    }

    /// <summary>A shown panel gets its size, and each Scrollable in it a client size.</summary>
    internal static void Shown(Control control, Size size)
    {
        control.Size = size;
        foreach (var s in Controls(control).OfType<Scrollable>())
        {
            s.ClientSize = new Size(size.Width - 12, Math.Max(0, size.Height - 110));
            Callback<Control.ICallback>(s).OnSizeChanged(s, EventArgs.Empty);
        }
    }

    internal static void RunModal(Dialog dialog)
    {
        _modal.Push(dialog);
        Out.WriteLine($"Dialog \"{dialog.Title}\" open.");
        var handler = (HandlerProxy)dialog.Handler;
        handler.Values["Closed"] = false;
        while (!handler.Get<bool>("Closed"))
            if (_exit || !ReadAndRun()) { dialog.Close(); break; }
        _modal.Pop();
        Out.WriteLine($"Dialog \"{dialog.Title}\" closed.");
    }

    internal static DialogResult AskMessage(string caption, string text, MessageBoxButtons buttons)
    {
        var answers = buttons switch
        {
            MessageBoxButtons.YesNo => new[] { DialogResult.Yes, DialogResult.No },
            MessageBoxButtons.YesNoCancel => new[] { DialogResult.Yes, DialogResult.No, DialogResult.Cancel },
            MessageBoxButtons.OKCancel => new[] { DialogResult.Ok, DialogResult.Cancel },
            _ => new[] { DialogResult.Ok },
        };
        Out.WriteLine($"[{caption}] {text}");
        // A message box with one button returns that answer at once without waiting for input,
        // where a real Eto message box stays open until the user dismisses it.
        if (answers.Length == 1) return answers[0];
        var line = ReadLine($"Answer ({string.Join("/", answers)}): ")?.Trim();
        return answers.FirstOrDefault(a => string.Equals(a.ToString(), line, StringComparison.OrdinalIgnoreCase), answers[^1]);
    }

    internal static void ShowMenu(ContextMenu menu)
    {
        _menu = menu;
        Out.WriteLine("Menu: " + string.Join(" | ", menu.Items.Select(i => i.Text)));
    }

    /// <summary>Paints every Drawable of the front window; the texts each drew, with positions.</summary>
    static List<(Drawable Drawable, string Text, float X, float Y)> Paint(string png = null)
    {
        var texts = new List<(Drawable, string, float, float)>();
        int n = 0;
        foreach (var d in Controls(Front).OfType<Drawable>())
        {
            if (d.Width <= 0 || d.Height <= 0) continue;
            using var bitmap = new Bitmap(d.Width, d.Height, PixelFormat.Format32bppRgba);
            texts.AddRange(Paint(d, bitmap).Select(t => (d, t.Text, t.X, t.Y)));
            if (png == null) continue;
            var file = Path.GetFullPath(n++ == 0 ? png : Path.ChangeExtension(png, null) + "-" + n + ".png");
            bitmap.Save(file, ImageFormat.Png);
            Out.WriteLine($"  drawing {d.Width}x{d.Height} painted to {file}");
            foreach (var t in texts.Where(t => t.Item1 == d)) Out.WriteLine($"    \"{t.Item2}\" at ({t.Item3:0},{t.Item4:0})");
        }
        return texts;
    }

    /// <summary>Paints the drawable into the bitmap as the platform would; the texts it drew.</summary>
    internal static List<(string Text, float X, float Y)> Paint(Drawable d, Bitmap bitmap)
    {
        using var g = new Graphics(bitmap);
        Callback<Drawable.ICallback>(d).OnPaint(d, new PaintEventArgs(g, new RectangleF(0, 0, d.Width, d.Height)));
        g.Flush();
        return Drawing.Texts(g);
    }

    /// <summary>The tile showing the text, looked for as a user would: until it shows up, at most 5 s;
    /// says so when it does not.</summary>
    static (Drawable Drawable, PointF At)? FindTile(string text)
    {
        var until = DateTime.Now.AddSeconds(5);
        while (true)
        {
            foreach (var (d, t, x, y) in Paint())
                if (string.Equals(t, text, StringComparison.OrdinalIgnoreCase) || t.EndsWith('…') && text.StartsWith(t[..^1], StringComparison.OrdinalIgnoreCase))
                    return (d, new PointF(x + 5, y - 12));   // just above the name: on the tile
            if (DateTime.Now > until) { Fail($"Nothing named \"{text}\" on the screen."); return null; }
            Pump();
            Thread.Sleep(20);
        }
    }

    static void Mouse(Drawable d, string what, MouseButtons buttons, PointF at)
    {
        var e = new MouseEventArgs(buttons, Keys.None, at);
        var c = Callback<Control.ICallback>(d);
        switch (what)
        {
            case "down": c.OnMouseDown(d, e); break;
            case "up": c.OnMouseUp(d, e); break;
            default: c.OnMouseMove(d, e); break;
        }
    }

    static void ScreenVerb(string png)
    {
        Out.WriteLine(_modal.Count > 0 ? $"Front window: dialog \"{_modal.Peek().Title}\"" : Front == null ? "Front window: none (no panel open)" : "Front window: panel");
        foreach (var c in Controls(Front))
            switch (c)
            {
                case Label l when !string.IsNullOrEmpty(l.Text): Out.WriteLine($"  label \"{l.Text}\""); break;
                case LinkButton b: Out.WriteLine($"  link \"{b.Text}\""); break;
                case Button b: Out.WriteLine($"  button \"{b.Text}\"{(b.Enabled ? "" : " (disabled)")}{(string.IsNullOrEmpty(b.ToolTip) ? "" : $" tooltip \"{b.ToolTip}\"")}"); break;
                case CheckBox cb: Out.WriteLine($"  check box [{(cb.Checked == true ? "x" : " ")}] \"{cb.Text}\""); break;
                case PasswordBox p: Out.WriteLine($"  password box {new string('•', (p.Text ?? "").Length)}"); break;
                case TextBox t: Out.WriteLine($"  text box \"{t.Text}\"{(string.IsNullOrEmpty(t.PlaceholderText) ? "" : $" (placeholder \"{t.PlaceholderText}\")")}"); break;
                case DropDown dd: Out.WriteLine($"  drop-down: {string.Join(", ", (dd.DataStore ?? Array.Empty<object>()).Select((o, i) => i == dd.SelectedIndex ? $"[{o}]" : o.ToString()))}"); break;
            }
        Paint(png ?? Path.Combine(Path.GetTempPath(), "asset-library-screen.png"));
        foreach (var v in RhinoDoc.ActiveDoc.Views.GetStandardRhinoViews())
        {
            Out.WriteLine($"  view {v.ActiveViewport.Name}: {(v.LastDrawn.Count == 0 ? "nothing drawn by plug-ins" : "")}");
            foreach (var line in v.LastDrawn) Out.WriteLine("    " + line);
        }
    }

    /// <summary>An input verb, or null when the verb is none of them.</summary>
    static bool? Input(string verb, string[] args, string rest)
    {
        var controls = Controls(Front);
        string text = args.Length > 0 ? args[0] : "";
        switch (verb)
        {
            case "screen": ScreenVerb(args.Length > 0 ? args[0] : null); return true;
            case "click":
                if (_menu?.Items.OfType<ButtonMenuItem>().FirstOrDefault(i => string.Equals(i.Text, text, StringComparison.OrdinalIgnoreCase)) is { } item)
                {
                    _menu = null;
                    item.PerformClick();
                    return true;
                }
                var hit = controls.FirstOrDefault(c => c is Button or CheckBox or LinkButton
                    && (string.Equals((c as TextControl)?.Text, text, StringComparison.OrdinalIgnoreCase) || string.Equals(c.ToolTip, text, StringComparison.OrdinalIgnoreCase)));
                switch (hit)
                {
                    case Button { Enabled: false }: return Fail($"\"{text}\" is disabled.");
                    case Button b: b.PerformClick(); return true;
                    case LinkButton l: Callback<LinkButton.ICallback>(l).OnClick(l, EventArgs.Empty); return true;
                    case CheckBox cb:
                        cb.Checked = cb.Checked != true;
                        Callback<CheckBox.ICallback>(cb).OnCheckedChanged(cb, EventArgs.Empty);
                        return true;
                }
                if (FindTile(text) is not { } tile) return false;
                Mouse(tile.Drawable, "down", MouseButtons.Primary, tile.At);
                Mouse(tile.Drawable, "up", MouseButtons.Primary, tile.At);
                return true;
            case "rightclick":
                if (FindTile(text) is not { } r) return false;
                Mouse(r.Drawable, "down", MouseButtons.Alternate, r.At);
                Mouse(r.Drawable, "up", MouseButtons.Alternate, r.At);
                return true;
            case "hover":
                if (controls.FirstOrDefault(c => c is TextControl tc && string.Equals(tc.Text, text, StringComparison.OrdinalIgnoreCase)) is { } control)
                {
                    Out.WriteLine($"Tooltip: {control.ToolTip}");
                    return true;
                }
                if (FindTile(text) is not { } h) return false;
                Mouse(h.Drawable, "move", MouseButtons.None, h.At);
                Out.WriteLine($"Tooltip: {h.Drawable.ToolTip}");
                return true;
            case "type":
                var box = controls.OfType<SearchBox>().FirstOrDefault() ?? (controls.OfType<TextBox>().Count() == 1 ? controls.OfType<TextBox>().First() : null);
                if (box == null) return Fail("No search or text box to type into.");
                // Replaces the whole text in one step, so the text-changed callback runs at most
                // once. Typing on a real platform raises it after each character.
                box.Text = rest;
                return true;
            case "key":
                var key = text.Equals("escape", StringComparison.OrdinalIgnoreCase) ? Keys.Escape : Keys.Enter;
                if (_menu != null && key == Keys.Escape) { _menu = null; return true; }
                if (_modal.Count > 0)
                {
                    (key == Keys.Enter ? _modal.Peek().DefaultButton : _modal.Peek().AbortButton)?.PerformClick();
                    return true;
                }
                if (controls.OfType<TextBox>().FirstOrDefault() is not { } focused) return Fail("No text box has the focus.");
                Callback<Control.ICallback>(focused).OnKeyDown(focused, new KeyEventArgs(key, KeyEventType.KeyDown));
                return true;
            case "select":
                if (args.Length < 2 || !int.TryParse(args[0], out var n) || controls.OfType<DropDown>().ElementAtOrDefault(n - 1) is not { } dd)
                    return Fail("Select N ITEM: there is no such drop-down.");
                var name = string.Join(" ", args.Skip(1));
                var index = dd.DataStore.Select(o => o.ToString()).ToList().FindIndex(o => string.Equals(o, name, StringComparison.OrdinalIgnoreCase));
                if (index < 0) return Fail($"The drop-down has no item \"{name}\".");
                dd.SelectedIndex = index;
                Callback<ListControl.ICallback>(dd).OnSelectedIndexChanged(dd, EventArgs.Empty);
                return true;
            case "fill":
                if (args.Length < 1 || !int.TryParse(args[0], out var k) || controls.Where(c => c is TextBox or PasswordBox).ElementAtOrDefault(k - 1) is not TextControl field)
                    return Fail("Fill N TEXT: there is no such text box.");
                field.Text = args.Length > 1 ? string.Join(" ", args.Skip(1)) : "";
                return true;
            case "scroll":
                if (controls.OfType<Scrollable>().FirstOrDefault() is not { } s) return Fail("Nothing to scroll.");
                var end = new Point(0, Math.Max(0, (s.Content?.Height ?? 0) - s.ClientSize.Height));
                s.ScrollPosition = end;
                Callback<Scrollable.ICallback>(s).OnScroll(s, new ScrollEventArgs(end));
                return true;
            case "drag": return Drag(args);
        }
        return null;
    }

    /// <summary>Drag TEXT VIEW X Y [escape]: press on the tile, move past the drag threshold, then,
    /// while the plug-in polls, move the cursor to client point X,Y of VIEW ("-": off every view)
    /// and release the button, or press Escape.</summary>
    static bool Drag(string[] args)
    {
        if (args.Length < 4 || !int.TryParse(args[2], out var x) || !int.TryParse(args[3], out var y))
            return Fail("Drag TEXT VIEW X Y [escape]");
        if (FindTile(args[0]) is not { } tile) return false;
        var view = RhinoDoc.ActiveDoc.Views.Find(args[1]);
        if (view == null && args[1] != "-") return Fail($"No view named \"{args[1]}\".");
        var to = view == null ? new System.Drawing.Point(1750, 40) : new System.Drawing.Point(view.ActiveViewport.Screen.Left + x, view.ActiveViewport.Screen.Top + y);
        bool escape = args.Length > 4 && args[4].Equals("escape", StringComparison.OrdinalIgnoreCase);

        StandInSetCursor(1750, 500);   // over the panel
        StandInSetKey(VK_LBUTTON, 1);
        Mouse(tile.Drawable, "down", MouseButtons.Primary, tile.At);
        _dragSteps.Enqueue(() => StandInSetCursor(to.X, to.Y));
        _dragSteps.Enqueue(() => { });
        _dragSteps.Enqueue(() =>
        {
            if (view != null) foreach (var line in view.LastDrawn) Out.WriteLine($"  dragging over {view.ActiveViewport.Name}: {line}");
            StandInSetKey(escape ? VK_ESCAPE : VK_LBUTTON, escape ? 1 : 0);
        });
        var past = new PointF(tile.At.X + 12, tile.At.Y);
        try { Mouse(tile.Drawable, "move", MouseButtons.Primary, past); }
        finally
        {
            _dragSteps.Clear();
            StandInSetKey(VK_LBUTTON, 0);
            StandInSetKey(VK_ESCAPE, 0);
        }
        Mouse(tile.Drawable, "up", MouseButtons.Primary, past);
        return true;
    }
}
