// Stand-in for the CAD host's UI API (Rhino.UI): panels in one dock bar beside Properties and
// Layers or in floating windows, the main Eto window, messages, and SVG rasterizing (Svg package).
using Rhino.PlugIns;
using Rhino.Runtime;

namespace Rhino.UI
{
    public enum ShowPanelReason { Show, Hide }

    public interface IPanel
    {
        void PanelShown(uint documentSerialNumber, ShowPanelReason reason);
        void PanelHidden(uint documentSerialNumber, ShowPanelReason reason);
        void PanelClosing(uint documentSerialNumber, bool onCloseDocument);
    }

    public static class PanelIds
    {
        public static Guid ObjectProperties => new("34ffb674-c504-49d9-9fcd-99cc811dcd36");
        public static Guid Layers => new("3610bf83-047d-4f7f-93fd-163ea305b493");
    }

    /// <summary>A window for a panel opened outside every dock bar.</summary>
    public class FloatingPanelWindow : Eto.Forms.Form { }

    public static class Panels
    {
        /// <summary>The one dock bar of the main window, where Properties and Layers are shown.</summary>
        public static readonly Guid MainDockBar = new("6d0d1f39-9a8e-4b0a-9c58-1e2b8ee0a7a1");

        internal class Registration
        {
            public Type Type;
            public string Caption;
            public System.Drawing.Icon Icon;
            public Eto.Forms.Control Instance;
            public Guid DockBar;
            public FloatingPanelWindow Window;
        }

        internal static readonly Dictionary<Guid, Registration> Registered = new();

        static Registration Find(Guid id) => Registered.GetValueOrDefault(id);

        public static void RegisterPanel(PlugIn plugin, Type panelType, string caption, System.Drawing.Icon icon)
        {
            Registered[panelType.GUID] = new Registration { Type = panelType, Caption = caption, Icon = icon };
            Host.Out.WriteLine($"Panel \"{caption}\" registered with a {icon?.Width}x{icon?.Height} icon.");
        }

        public static void ChangePanelIcon(Type panelType, System.Drawing.Icon icon)
        {
            if (Find(panelType.GUID) is not { } r) return;
            r.Icon = icon;
            Host.Out.WriteLine($"Panel \"{r.Caption}\" icon changed.");
        }

        /// <summary>Shows the panel where it is; one never shown before floats in its own window.</summary>
        public static void OpenPanel(Guid panelId, bool makeSelectedPanel)
        {
            if (Find(panelId) is not { } r || IsPanelVisible(panelId)) return;
            var window = new FloatingPanelWindow { Title = r.Caption, Location = new Eto.Drawing.Point(820, 240), Size = new Eto.Drawing.Size(260, 600) };
            Show(r, window, Guid.Empty);
            window.Show();
            Host.Out.WriteLine($"Panel \"{r.Caption}\" floating, {window.Width} px wide.");
        }

        /// <summary>Docks the panel into a dock bar; returns the bar, or empty when there is no such bar.</summary>
        public static Guid OpenPanel(Guid dockBarId, Guid panelId, bool makeSelectedPanel)
        {
            if (dockBarId != MainDockBar || Find(panelId) is not { } r) return Guid.Empty;
            if (r.DockBar == dockBarId) return dockBarId;
            Show(r, Host.DockBar, dockBarId);
            Host.Out.WriteLine($"Panel \"{r.Caption}\" docked beside Properties and Layers.");
            return dockBarId;
        }

        static void Show(Registration r, Eto.Forms.Panel container, Guid dockBar)
        {
            r.Instance ??= (Eto.Forms.Control)Activator.CreateInstance(r.Type);
            if (r.Window != null) { r.Window.Content = null; r.Window.Close(); }
            r.Window = container as FloatingPanelWindow;
            r.DockBar = dockBar;
            container.Content = r.Instance;
            Host.Shown(r.Instance, container.Size);
            (r.Instance as IPanel)?.PanelShown(RhinoDoc.ActiveDoc?.RuntimeSerialNumber ?? 0, ShowPanelReason.Show);
        }

        public static object[] GetPanels(Guid panelId, RhinoDoc doc) => Find(panelId)?.Instance is { } p ? new object[] { p } : Array.Empty<object>();

        public static bool IsPanelVisible(Guid panelId) =>
            panelId == PanelIds.ObjectProperties || panelId == PanelIds.Layers || Find(panelId) is { Instance: not null } r && (r.Window != null || r.DockBar != Guid.Empty);

        public static Guid PanelDockBar(Guid panelId) =>
            panelId == PanelIds.ObjectProperties || panelId == PanelIds.Layers ? MainDockBar : Find(panelId)?.DockBar ?? Guid.Empty;
    }

    public static class RhinoEtoApp
    {
        public static Eto.Forms.Window MainWindow => Host.MainWindow;
    }

    public static class Dialogs
    {
        /// <summary>Prints the message; once it is dismissed the views it covered are repainted.</summary>
        public static void ShowMessage(string message, string title)
        {
            Host.Out.WriteLine($"[{title}] {message}");
            RhinoDoc.ActiveDoc?.Views.Redraw();
        }
    }

    public static class DrawingUtilities
    {
        public static System.Drawing.Bitmap BitmapFromSvg(string svg, int width, int height, bool adjustForDarkMode) =>
            Svg.SvgDocument.FromSvg<Svg.SvgDocument>(svg).Draw(width, height);
    }
}
