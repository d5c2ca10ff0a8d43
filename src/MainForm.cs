using System.Text.Json.Nodes;
using Microsoft.Web.WebView2.WinForms;

namespace QuameRo;

/// <summary>پنجرهٔ اصلی: سایت کاریا در وب‌ویو، با دکمهٔ تنظیمات اتصال و (با --tray) آیکن کنار ساعت.</summary>
sealed class MainForm : Form
{
    public static MainForm? Instance { get; private set; }

    private readonly Panel _body = new Panel { Dock = DockStyle.Fill, BackColor = Color.White };
    private readonly StatusDot _dot = new StatusDot();
    private readonly Label _state = Ui.L("", 9f, color: Brand.Muted);
    private readonly NotifyIcon? _tray;
    private WebView2? _web;
    private ConnectionForm? _conn;
    // With --tray the window starts hidden, until the tray menu shows it.
    private bool _hidden;

    public MainForm(bool tray)
    {
        Instance = this;
        AutoScaleDimensions = new SizeF(96f, 96f);
        AutoScaleMode = AutoScaleMode.Dpi;
        Text = "کاریاکانکت";
        Icon = Brand.AppIcon();
        RightToLeft = RightToLeft.Yes;
        BackColor = Brand.Bg;
        Font = Brand.F(9.5f);
        ClientSize = new Size(1100, 720);
        MinimumSize = new Size(640, 420);
        StartPosition = FormStartPosition.CenterScreen;

        var hdr = new Panel { Dock = DockStyle.Top, Height = 64, BackColor = Color.White };
        var logo = new PictureBox { Image = Brand.Res("logo.png"), SizeMode = PictureBoxSizeMode.Zoom, Dock = DockStyle.Right, Width = 150 };
        var btn = new BrandButton { Text = "تنظیمات اتصال", Fill = Brand.Navy, FillHover = Brand.NavyLight, Bounds = new Rectangle(16, 12, 150, 40) };
        btn.Click += (_, _) => OpenConnection();
        _dot.Location = new Point(180, 24);
        // Sized to its text, so right-to-left alignment cannot move it away from the dot.
        _state.AutoSize = true; _state.Location = new Point(200, 24);
        hdr.Controls.AddRange(new Control[] { btn, _dot, _state, logo });
        // Docked last-added first: the header and its orange line take the top, the page the rest.
        Controls.Add(_body);
        Controls.Add(new Panel { Dock = DockStyle.Top, Height = 3, BackColor = Brand.Orange });
        Controls.Add(hdr);
        RefreshState();
        StartWeb(AgentConfig.Load().SiteUrl);

        if (!tray) return;
        _hidden = true;
        var menu = new ContextMenuStrip { RightToLeft = RightToLeft.Yes };
        menu.Items.Add("باز کردن کاریاکانکت", null, (_, _) => ShowMain());
        menu.Items.Add("تنظیمات اتصال", null, (_, _) => OpenConnection());
        menu.Items.Add("خروج", null, (_, _) => Application.Exit());
        _tray = new NotifyIcon { Icon = Brand.AppIcon(), Text = "کاریاکانکت", ContextMenuStrip = menu, Visible = true };
        _tray.DoubleClick += (_, _) => ShowMain();
    }

    protected override void SetVisibleCore(bool value)
    {
        if (_hidden) { value = false; if (!IsHandleCreated) CreateHandle(); }
        base.SetVisibleCore(value);
    }

    private void ShowMain() { _hidden = false; Show(); WindowState = FormWindowState.Normal; Activate(); }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // With a tray icon the user's close only hides the window; exiting the application still exits.
        if (_tray != null && e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; Hide(); }
        base.OnFormClosing(e);
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        _tray?.Dispose();
        base.OnFormClosed(e);
    }

    /// <summary>The header button's action: the connection window, owned by this one and kept fresh.</summary>
    internal ConnectionForm OpenConnection()
    {
        if (_conn is { IsDisposed: false }) { _conn.Activate(); return _conn; }
        var f = _conn = new ConnectionForm();
        f.PairRequested += RequestPair;
        f.Changed += RefreshState;
        var t = new System.Windows.Forms.Timer { Interval = 4000 };
        t.Tick += (_, _) => { f.RefreshStatus(); RefreshState(); };
        f.FormClosed += (_, _) => { t.Dispose(); _conn = null; };
        t.Start();
        f.Show(this);
        return f;
    }

    private void RefreshState()
    {
        var cfg = AgentConfig.Load();
        bool paired = cfg.TokenEnc != null;
        _dot.DotColor = !paired ? Brand.Muted : AgentStatus.Load().Connected ? Brand.Green : Brand.Amber;
        _state.Text = paired ? "این سیستم به حساب «" + (cfg.AccountName ?? "—") + "» وصل است" : "این سیستم هنوز به کاریا وصل نیست";
    }

    private async void StartWeb(string url)
    {
        var w = _web = new WebView2 { Dock = DockStyle.Fill };
        _body.Controls.Add(w);
        try
        {
            await w.EnsureCoreWebView2Async();
            w.CoreWebView2.WebMessageReceived += (_, e) => OnMessage(e.WebMessageAsJson);
            w.CoreWebView2.Navigate(url);
        }
        catch (Exception e)
        {
            // Without the WebView2 runtime (or under Mono) the page cannot show; say why in its place.
            _body.Controls.Remove(w); w.Dispose(); _web = null;
            var l = Ui.L("نمایش سایت کاریا ممکن نشد:\n" + e.Message, 10.5f, color: Brand.Red);
            l.Dock = DockStyle.Fill; l.TextAlign = ContentAlignment.MiddleCenter;
            _body.Controls.Add(l);
        }
    }

    /// <summary>After a COM failure: a new web view on the page the broken one showed.</summary>
    public void Recover()
    {
        string url = AgentConfig.Load().SiteUrl;
        try { url = _web?.Source?.ToString() ?? url; _web?.Dispose(); } catch { }
        _body.Controls.Clear();
        StartWeb(url);
    }

    // The signed-in page answers with {type:"pair", code}; pairing itself runs in OnMessage.
    private Task RequestPair()
    {
        if (_web?.CoreWebView2 is { } core) core.PostWebMessageAsJson("{\"type\":\"pair-request\"}");
        else Ui.Msg(Front(), "سایت کاریا در این پنجره باز نشد. کد اتصال را از سایت بگیرید و «کد اتصال از سایت دارم» را بزنید.", false);
        return Task.CompletedTask;
    }

    private async void OnMessage(string json)
    {
        JsonNode? m;
        try { m = JsonNode.Parse(json); } catch { return; }
        if (m is not JsonObject o || o["type"]?.ToString() != "pair" || o["code"]?.ToString() is not { Length: > 0 } code) return;
        var r = await Task.Run(() => Installer.RunElevated("--setup", code));
        Ui.Msg(Front(), r["message"]?.ToString() ?? "", r["ok"]?.GetValue<bool>() == true);
        RefreshState(); _conn?.RefreshStatus();
    }

    private IWin32Window Front() => _conn is { IsDisposed: false, Visible: true } c ? c : this;
}
