// Stand-in for a real Eto UI platform (the host's Windows or Mac one): every Eto handler interface
// is served by a proxy that keeps the last value set for each property and returns it. Real
// behaviour only where the plug-in depends on it: the application's invoke queue and UI timers,
// both run by the host's idle loop (Host.Pump); text change events; modal dialogs, message boxes
// and context menus on the command line (Input.cs); one 1920x1080 screen; and painting, through
// System.Drawing (Drawing.cs).
using System.Collections.Concurrent;
using System.Reflection;
using Eto;
using Eto.Forms;

namespace Rhino.Runtime;

public class HeadlessPlatform : Platform
{
    static readonly ConcurrentQueue<Action> _queue = new();
    static readonly List<HandlerProxy> _timers = new();
    static int _uiThread;

    public override string ID => "Headless";

    public HeadlessPlatform()
    {
        _uiThread = Environment.CurrentManagedThreadId;
        foreach (var t in typeof(Widget).Assembly.GetExportedTypes())
            if (t.IsInterface && t.Name.EndsWith("Handler") && !t.IsGenericTypeDefinition)
            {
                var type = t;
                Add(type, () => HandlerProxy.For(type));
            }
    }

    static Screen _screen;
    static Screen TheScreen => _screen ??= new Screen((Screen.IHandler)HandlerProxy.For(typeof(Screen.IHandler), new() { ["Bounds"] = new Eto.Drawing.RectangleF(0, 0, 1920, 1080) }));

    internal static T Callback<T>(Widget w) => (T)((ICallbackSource)w).Callback;

    /// <summary>Runs the timers that are due and everything queued by AsyncInvoke and Invoke.</summary>
    internal static void RunDue()
    {
        foreach (var timer in _timers.ToList())
            if (timer.Get<bool>("Started") && DateTime.Now >= timer.Get<DateTime>("Due"))
            {
                timer.Values["Due"] = DateTime.Now.AddSeconds(timer.Get<double>("Interval"));
                var widget = (UITimer)timer.Get<Widget>("Widget");
                Callback<UITimer.ICallback>(widget).OnElapsed(widget, EventArgs.Empty);
            }
        while (_queue.TryDequeue(out var action)) action();
        foreach (var d in _invalid.ToList())
        {
            _invalid.Remove(d);
            if (d.Width <= 0 || d.Height <= 0) continue;
            using var bitmap = new Eto.Drawing.Bitmap(d.Width, d.Height, Eto.Drawing.PixelFormat.Format32bppRgba);
            Host.Paint(d, bitmap);
        }
    }

    /// <summary>Drawables invalidated since the last pass; repainted off screen as a platform would.</summary>
    static readonly HashSet<Drawable> _invalid = new();

    /// <summary>The behaviour of the handlers that the plug-in depends on, by interface and member.</summary>
    internal static bool Special(HandlerProxy h, MethodInfo m, object[] args, out object result)
    {
        result = null;
        switch (h.Interface.FullName, m.Name)
        {
            case ("Eto.Forms.Application+IHandler", "AsyncInvoke"):
                _queue.Enqueue((Action)args[0]);
                return true;
            case ("Eto.Forms.Application+IHandler", "Invoke"):
                var action = (Action)args[0];
                if (Environment.CurrentManagedThreadId == _uiThread) { action(); return true; }
                using (var done = new ManualResetEventSlim())
                {
                    _queue.Enqueue(() => { try { action(); } finally { done.Set(); } });
                    done.Wait();
                }
                return true;
            case ("Eto.Forms.UITimer+IHandler", "Start"):
                h.Values["Started"] = true;
                h.Values["Due"] = DateTime.Now.AddSeconds(h.Get<double>("Interval"));
                if (!_timers.Contains(h)) _timers.Add(h);
                return true;
            case ("Eto.Forms.UITimer+IHandler", "Stop"):
                h.Values["Started"] = false;
                return true;
            case ("Eto.Forms.Screen+IScreensHandler", "get_Screens"):
                result = new[] { TheScreen };
                return true;
            case ("Eto.Forms.Screen+IScreensHandler", "get_PrimaryScreen"):
                result = TheScreen;
                return true;
            case ("Eto.Forms.MessageBox+IHandler", "ShowDialog"):
                result = Host.AskMessage(h.Get<string>("Caption"), h.Get<string>("Text"), h.Get<MessageBoxButtons>("Buttons"));
                return true;
            case ("Eto.Forms.ContextMenu+IHandler", "Show"):
                Host.ShowMenu(h.Get<ContextMenu>("Widget"));
                return true;
            case ("Eto.Forms.Dialog+IHandler", "ShowModal"):
                Host.RunModal(h.Get<Dialog>("Widget"));
                return true;
            case (_, "Invalidate") when h.Get<Widget>("Widget") is Drawable d:
                if (Environment.CurrentManagedThreadId == _uiThread) _invalid.Add(d);
                return true;
            case (_, "Close") when h.Get<Widget>("Widget") is Window:
                h.Values["Closed"] = true;
                return true;
            case (_, "set_Text") when h.Get<Widget>("Widget") is TextControl tc:
                var changed = h.Get<string>("Text") != (string)args[0];
                h.Values["Text"] = args[0];
                if (changed) Callback<TextControl.ICallback>(tc).OnTextChanged(tc, EventArgs.Empty);
                return true;
        }
        return Drawing.Special(h, m, args, out result);
    }
}

/// <summary>Serves one Eto handler interface: keeps each property's last value.</summary>
public class HandlerProxy : DispatchProxy
{
    internal Type Interface;
    internal readonly Dictionary<string, object> Values = new();

    internal static object For(Type type, Dictionary<string, object> values = null)
    {
        var proxy = (HandlerProxy)DispatchProxy.Create(type, typeof(HandlerProxy));
        proxy.Interface = type;
        foreach (var (k, v) in values ?? new()) proxy.Values[k] = v;
        return proxy;
    }

    internal T Get<T>(string name) => Values.TryGetValue(name, out var v) && v is T t ? t : default;

    protected override object Invoke(MethodInfo m, object[] args)
    {
        if (HeadlessPlatform.Special(this, m, args, out var result)) return result;
        var n = m.Name;
        // A control's Width, Height and Bounds are views of its Location and Size.
        var size = Get<Eto.Drawing.Size>("Size");
        switch (n)
        {
            case "get_Width": return size.Width;
            case "get_Height": return size.Height;
            case "set_Width": Values["Size"] = new Eto.Drawing.Size((int)args[0], size.Height); return null;
            case "set_Height": Values["Size"] = new Eto.Drawing.Size(size.Width, (int)args[0]); return null;
            case "get_Bounds": return new Eto.Drawing.Rectangle(Get<Eto.Drawing.Point>("Location"), size);
            case "set_Bounds":
                var r = (Eto.Drawing.Rectangle)args[0];
                Values["Location"] = r.Location;
                Values["Size"] = r.Size;
                return null;
        }
        if (n.StartsWith("get_") && args.Length == 0 && Values.TryGetValue(n[4..], out var v)) return v;
        if (n is "get_Visible" or "get_Enabled") return true;   // controls start shown and enabled
        if (n.StartsWith("set_") && args.Length == 1) { Values[n[4..]] = args[0]; return null; }
        return m.ReturnType.IsValueType && m.ReturnType != typeof(void) ? Activator.CreateInstance(m.ReturnType) : null;
    }
}
