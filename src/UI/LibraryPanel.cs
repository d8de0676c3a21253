/*
 * Builds the docked library panel from a source picker, a search box, a breadcrumb with a back
 * button, a scrolled tile grid and a status line. Search cancels the previous request, bumps a
 * generation counter and runs the source query on a worker task. Run brings the result back to the
 * UI thread and drops it unless its generation is still current. Typing is debounced by a 0.4
 * second timer, Enter searches at once, and scrolling near the bottom fetches the next page. A
 * 0.25 second timer reapplies a changed theme and repaints while downloads or drags are pending.
 */
using System.Runtime.InteropServices;
using Eto.Drawing;
using Eto.Forms;
using AssetLibrary.Doc;
using AssetLibrary.Figurines;
using AssetLibrary.Sources;
using Rhino.UI;

namespace AssetLibrary.UI;

[Guid("3e8b5d17-9a2c-4f61-b7d4-0c6e2a9f8b35")]
public class LibraryPanel : Panel, IPanel
{
    /// <summary>
    /// Static, so every panel instance shares this aggregate and its paging state.
    /// </summary>
    static readonly AllSources Library = new(new IAssetSource[]
    {
        new FigurineSource(),
        new PolyHavenSource(), new PolyPizzaSource(), new SketchfabSource(),
    });

    /// <summary>
    /// Drop-down order: the aggregate at index 0, then the entries of Library.Parts; drop-down
    /// indexes map straight into this array.
    /// </summary>
    static readonly IAssetSource[] Sources = new IAssetSource[] { Library }.Concat(Library.Parts).ToArray();

    readonly DropDown _source;
    readonly SearchBox _search;
    readonly TileGrid _grid;
    readonly Scrollable _scroll;
    readonly Label _status;
    readonly Panel _body;
    readonly Label _hintText;
    readonly StackLayout _hintButtons;
    readonly Control _hint;
    readonly UITimer _debounce, _tick;
    readonly Button _back;
    readonly Label _crumb;

    /// <summary>
    /// Cancelled by the next Search; MaybeLoadMore borrows its token, so a new search also cancels
    /// a pending page load.
    /// </summary>
    CancellationTokenSource _cts;
    /// <summary>
    /// _loading blocks overlapping requests; _assetsShown records whether the current view can
    /// contain models, so folder-only views never page.
    /// </summary>
    bool _loading, _assetsShown;
    bool _quietText;                  // changing the box's text should not start a second search
    /// <summary>
    /// Incremented by each Search; Run discards any result that carries an older number.
    /// </summary>
    int _generation;
    CategoryPath _path = CategoryPath.Root;

    /// <summary>
    /// Math.Max maps a SelectedIndex of -1 to the aggregate at index 0.
    /// </summary>
    IAssetSource Current => Sources[Math.Max(0, _source.SelectedIndex)];

    public LibraryPanel()
    {
        _hintText = new Label { Wrap = WrapMode.Word, TextAlignment = TextAlignment.Center };
        _hintButtons = new StackLayout { Orientation = Orientation.Horizontal, Spacing = 6 };

        _source = new DropDown
        {
            DataStore = Sources.Select(s => s.Name).ToList(),
            ToolTip = "Where models come from. All sources is one library; pick one to narrow it.",
        };
        // FindIndex gives -1 for an unknown saved name, which becomes 0. The index is set before
        // the change handler is attached, so restoring it neither saves the setting again nor
        // starts a search.
        _source.SelectedIndex = Math.Max(0, Array.FindIndex(Sources, s => s.Name == AssetLibraryPlugIn.Instance.LastSource));
        _source.SelectedIndexChanged += OnSourceChanged;

        _search = new SearchBox { PlaceholderText = "Search models" };
        _search.TextChanged += OnSearchTextChanged;
        _search.KeyDown += OnSearchKeyDown;
        _debounce = new UITimer { Interval = 0.4 };
        _debounce.Elapsed += OnDebounceElapsed;

        var reload = new Button { Text = "↻", Width = 28, ToolTip = "Reload" };
        reload.Click += OnReloadClick;
        var settings = new Button { Text = "⚙", Width = 28, ToolTip = "Settings: Sketchfab token, Poly Pizza key, texture size" };
        settings.Click += OnSettingsClick;

        _back = new Button { Text = "‹", Width = 28, ToolTip = "Up one level" };
        _back.Click += OnBackClick;

        _crumb = new Label { VerticalAlignment = VerticalAlignment.Center };
        // The grid asks CanDownload before a drag begins and cancels the drag when it returns
        // false.
        _grid = new TileGrid { CanDrag = CanDownload };
        _grid.FolderOpened += Navigate;
        _scroll = new Scrollable { Content = _grid, ExpandContentWidth = false, ExpandContentHeight = false, Border = BorderType.None };
        _scroll.SizeChanged += OnScrollSizeChanged;
        _scroll.Scroll += OnScrolled;

        _hint = new StackLayout
        {
            Padding = 16, Spacing = 10, HorizontalContentAlignment = HorizontalAlignment.Center,
            Items = { _hintText, _hintButtons },
        };

        _status = new Label { Font = SystemFonts.Default(8) };
        _body = new Panel { Content = _scroll };

        // Theme and downloads poll at the same rate; both cheap, neither worth a change-event.
        _tick = new UITimer { Interval = 0.25 };
        _tick.Elapsed += OnTick;
        _tick.Start();

        Content = new TableLayout
        {
            Padding = new Padding(6),
            Spacing = new Size(4, 6),
            Rows =
            {
                new TableRow(new TableCell(new TableLayout
                {
                    Spacing = new Size(4, 0),
                    Rows = { new TableRow(new TableCell(_source, true), reload, settings) },
                })),
                new TableRow(new TableCell(_search)),
                new TableRow(new TableCell(new TableLayout
                {
                    Spacing = new Size(6, 0),
                    Rows = { new TableRow(_back, new TableCell(_crumb, true)) },
                })),
                new TableRow(new TableCell(_body)) { ScaleHeight = true },
                new TableRow(new TableCell(_status)),
            },
        };

        // The first search runs from the constructor with the root path and empty text, which
        // lists folders only.
        ApplyTheme();
        Search();
    }

    /// <summary>
    /// Theme.Signature value the colors were last applied for; OnTick compares against it to detect
    /// a theme change.
    /// </summary>
    string _themeSignature;

    void ApplyTheme()
    {
        _themeSignature = Theme.Signature;
        BackgroundColor = Theme.Background;
        _scroll.BackgroundColor = Theme.Background;
        _hint.BackgroundColor = Theme.Background;
        _crumb.TextColor = Theme.Text;
        _hintText.TextColor = Theme.Text;
        _status.TextColor = Theme.Dim;
        _grid.Invalidate();
    }

    bool CanDownload(Asset a)
    {
        // Only Sketchfab assets need a token; assets from any other source always pass.
        if (a.Source is SketchfabSource && string.IsNullOrWhiteSpace(AssetLibraryPlugIn.Instance.SketchfabToken))
        {
            if (MessageBox.Show(this, "Sketchfab downloads need your free personal API token.\n" +
                "Log in on sketchfab.com, copy the token from Settings > Password & API, and paste it in AssetLibrarySettings.\n\n" +
                "Open the settings now?", "Asset Library", MessageBoxButtons.YesNo) == DialogResult.Yes)
                OpenSettings();
            return false;
        }
        return true;
    }

    void OpenSettings()
    {
        // A cancelled dialog changes nothing. After it is accepted, the theme is reapplied and the
        // search reruns only if the Poly Pizza key changed.
        var previousKey = AssetLibraryPlugIn.Instance.PolyPizzaKey;
        if (!SettingsDialog.ShowFor(this)) return;
        ApplyTheme();
        if (AssetLibraryPlugIn.Instance.PolyPizzaKey != previousKey) Search();
    }

    void Navigate(CategoryPath path)
    {
        _path = path;
        // _quietText keeps the TextChanged handler from arming the debounce timer while the box is
        // cleared here. Stopping a timer armed earlier ensures only this one search follows.
        _quietText = true;
        _search.Text = "";
        _quietText = false;
        _debounce.Stop();
        Search();
    }

    void Search()
    {
        // Source, query and path are captured now, so the worker task sees this search's values
        // even if the user changes them meanwhile.
        _cts?.Cancel();
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        var src = Current;
        var query = _search.Text ?? "";
        int gen = ++_generation;
        var path = _path;

        _back.Enabled = !path.IsRoot;
        _crumb.Text = path.ToString();
        _search.PlaceholderText = path.IsRoot ? "Search all models" : "Search in " + (path.Sub ?? path.Category);

        // An empty query shows folders; a query, or a category below the root, shows models.
        bool folders = query.Trim().Length == 0 && path.Sub == null;
        // Traced cases: root with empty text gives folders only; root with text gives models only;
        // a category with empty text gives its folders plus its models; text or a subcategory
        // gives models only.
        bool assets = !folders || !path.IsRoot;
        _assetsShown = assets;
        _loading = true;
        _status.Text = "Searching " + (src == Library ? "all sources" : src.Name) + "…";

        Run(async () =>
        {
            var list = folders ? await src.FoldersAsync(path, ct) : new List<Asset>();
            // Below the root, a lone folder entry is discarded, so a category with one subfolder
            // shows just its models.
            if (!path.IsRoot && list.Count == 1) list.Clear();
            if (assets) list.AddRange(await src.SearchAsync(query, path, ct));
            return list;
        }, gen, list =>
        {
            // Replaces the items and scrolls to the top. AsyncInvoke queues MaybeLoadMore to run
            // after this callback, so it measures the new content height.
            _grid.Items.Clear();
            _grid.Items.AddRange(list);
            _scroll.ScrollPosition = Point.Empty;
            ShowGridOrHint(src);
            UpdateGridSize();
            UpdateStatus(src);
            Application.Instance.AsyncInvoke(MaybeLoadMore);
        });
    }

    void MaybeLoadMore()
    {
        var src = Current;
        if (_loading || !_assetsShown || !src.HasMore) return;
        // Loads only when the visible bottom is within 400 pixels of the content end. For example,
        // scroll 1000 plus view 600 gives 1600, which is below 2200 − 400 = 1800 for a 2200-pixel
        // grid, so it waits.
        if (_scroll.ScrollPosition.Y + _scroll.ClientSize.Height < _grid.ContentHeight - 400) return;

        _loading = true;
        // Reuses the current generation without incrementing, so a search started meanwhile makes
        // this page stale.
        int gen = _generation;
        var ct = _cts.Token;
        _status.Text = "Loading more…";
        Run(() => src.NextPageAsync(ct), gen, list =>
        {
            _grid.Items.AddRange(list);
            UpdateGridSize();
            UpdateStatus(src);
        });
    }

    // Results of an older search are dropped: only the latest generation may touch the grid.
    void Run(Func<Task<List<Asset>>> work, int gen, Action<List<Asset>> apply)
    {
        Task.Run(work).ContinueWith(t => Application.Instance.AsyncInvoke(() =>
        {
            // Stale results return before touching _loading, because the newer request owns that
            // flag.
            if (gen != _generation) return;
            _loading = false;
            // Cancellation is silent and leaves the status text as it was set when the request
            // started.
            if (t.IsCanceled || t.Exception?.InnerException is OperationCanceledException) return;
            if (t.IsFaulted)
            {
                var error = t.Exception.GetBaseException();
                // UserMessageException text is shown as is; any other error gets a "Couldn't load"
                // prefix.
                _status.Text = error is UserMessageException ? error.Message : "Couldn't load: " + error.Message;
                return;
            }
            apply(t.Result);
        }));
    }

    void ShowGridOrHint(IAssetSource src)
    {
        // A hint replaces the grid only when there are no items and the source supplies a hint;
        // otherwise the scroller is put back.
        var hint = _grid.Items.Count == 0 ? src.EmptyHint : null;
        if (hint == null)
        {
            if (_body.Content != _scroll) _body.Content = _scroll;
            return;
        }

        _hintText.Text = hint;
        // Buttons are rebuilt on each call, so only Poly Pizza's hint carries a Settings button.
        _hintButtons.Items.Clear();
        if (src is PolyPizzaSource)
        {
            var open = new Button { Text = "Settings…" };
            open.Click += OnSettingsClick;
            _hintButtons.Items.Add(open);
        }
        _body.Content = _hint;
    }

    void UpdateGridSize()
    {
        int width = _scroll.ClientSize.Width;
        // A zero or negative width means the scroller is not laid out yet, so the grid keeps its
        // size until a later size change.
        if (width <= 0) return;
        _grid.Width = width;
        // Height is the larger of content and viewport; for example, 300 pixels of content in a
        // 500-pixel viewport gives 500.
        int height = Math.Max(_grid.ContentHeight, _scroll.ClientSize.Height);
        if (_grid.Height != height) _grid.Height = height;
        _grid.Invalidate();
    }

    void UpdateStatus(IAssetSource src)
    {
        int folders = _grid.Items.Count(a => a.IsFolder);
        int models = _grid.Items.Count - folders;
        // Folders alone prompt to open one. Nothing at all with a hint gives a blank status,
        // leaving the hint on its own. A model count gets "+" while the source reports more pages.
        if (models == 0 && folders > 0)
            _status.Text = _path.IsRoot ? "Open a category, or search all models" : "Open a folder";
        else if (models == 0)
            _status.Text = src.EmptyHint != null ? "" : !_path.IsRoot ? $"Nothing found in {_path}." : "Nothing found.";
        else
            _status.Text = $"{models}{(_assetsShown && src.HasMore ? "+" : "")} models · drag one into a viewport";

        // Aggregate warnings are appended only when the aggregate is the selected source.
        if (src == Library && Library.Warnings.Count > 0)
            _status.Text = _status.Text + " · " + string.Join(" · ", Library.Warnings);
    }

    void OnSourceChanged(object sender, EventArgs e)
    {
        // Saves the choice, then returns to the root, which clears the text and searches.
        AssetLibraryPlugIn.Instance.LastSource = Current.Name;
        Navigate(CategoryPath.Root);
    }

    void OnSearchTextChanged(object sender, EventArgs e)
    {
        if (!_quietText)
        {
            // Stop followed by Start restarts the 0.4 second wait, so a search runs only once
            // typing pauses.
            _debounce.Stop();
            _debounce.Start();
        }
    }

    void OnSearchKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Keys.Enter)
        {
            _debounce.Stop();
            Search();
            e.Handled = true;
        }
    }

    void OnDebounceElapsed(object sender, EventArgs e)
    {
        // Stopping the timer makes it fire once per pause instead of repeating.
        _debounce.Stop();
        Search();
    }

    void OnReloadClick(object sender, EventArgs e) => Search();

    void OnSettingsClick(object sender, EventArgs e) => OpenSettings();

    void OnBackClick(object sender, EventArgs e) => Navigate(_path.Parent);

    void OnScrollSizeChanged(object sender, EventArgs e) => UpdateGridSize();

    void OnScrolled(object sender, ScrollEventArgs e) => MaybeLoadMore();

    void OnTick(object sender, EventArgs e)
    {
        if (Theme.Signature != _themeSignature) ApplyTheme();
        // Redraws the grid on every tick while any download or drag is pending, so its state on
        // screen keeps up.
        if (Downloads.AnyActive || DragSession.PendingCount > 0) _grid.Invalidate();
    }

    /// <summary>
    /// The IPanel callbacks do nothing here.
    /// </summary>
    public void PanelShown(uint documentSerialNumber, ShowPanelReason reason) { }
    public void PanelHidden(uint documentSerialNumber, ShowPanelReason reason) { }
    public void PanelClosing(uint documentSerialNumber, bool onCloseDocument) { }
}
