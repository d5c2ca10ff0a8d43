/*
 * Builds and drives a fixed-size settings dialog that shows whether this machine is connected and
 * lets the user test, pair or unpair it. Status is read fresh from the saved agent configuration
 * and the agent status on each RefreshStatus call, and no copy is kept between calls. Test, code
 * pairing and unpairing each run an elevated installer command on a background task and read its
 * JSON reply. Each then calls RefreshStatus and raises Changed. Pairing through the main button
 * goes through the PairRequested handler instead of running a command here.
 */
using System.Drawing.Drawing2D;
using System.Text.Json.Nodes;

namespace QuameRo;

/// <summary>فرم تنظیم کاریاکانکت: وصل کردن به حساب کاریا + تست اتصال.</summary>
sealed class ConnectionForm : Form
{
    /// <summary>
    /// W is the client width shared by the header and every card; M is the left and right margin,
    /// so each card is W - 2M = 520 pixels wide.
    /// </summary>
    private const int W = 560;
    private const int M = 20;

    private readonly StatusDot _dot = new StatusDot();
    private readonly Label _title = Ui.L("", 13f, FontStyle.Bold);
    private readonly Label _sub = Ui.L("", 9.5f, color: Brand.Muted);
    private readonly Label _account = Ui.L("", 9.5f);
    private readonly Label _sepidar = Ui.L("", 9.5f);
    private readonly Label _id = Ui.L("", 8.5f, color: Brand.Muted);
    private readonly BrandButton _testBtn = new BrandButton { Text = "تست اتصال", Fill = Brand.Navy, FillHover = Brand.NavyLight };
    private readonly BrandButton _pairBtn = new BrandButton { Text = "وصل کردن این سیستم" };
    private readonly Label _result = Ui.L("", 9f, color: Brand.Muted);
    private readonly BrandButton _unpair = new BrandButton { Text = "قطع اتصال این سیستم", Outline = true, Fill = Brand.Red, FillHover = Brand.Red };
    private readonly LinkLabel _byCode = new LinkLabel { Text = "کد اتصال از سایت دارم" };
    private readonly TextBox _code = new TextBox();
    private readonly BrandButton _codeBtn = new BrandButton { Text = "اتصال", Visible = false };
    private readonly ListBox _activity = new ListBox();

    public ConnectionForm()
    {
        SuspendLayout();
        AutoScaleDimensions = new SizeF(96f, 96f);
        AutoScaleMode = AutoScaleMode.Dpi;
        Text = "تنظیمات اتصال";
        Icon = Brand.AppIcon();
        RightToLeft = RightToLeft.Yes; RightToLeftLayout = false;
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        BackColor = Brand.Bg;
        Font = Brand.F(9.5f);
        ClientSize = new Size(W, 690);

        // سربرگ سفید با لوگو
        var hdr = new Panel { BackColor = Color.White, Bounds = new Rectangle(0, 0, W, 78) };
        var logo = new PictureBox { Image = Brand.Res("logo.png"), SizeMode = PictureBoxSizeMode.Zoom, Bounds = new Rectangle(400, 14, 140, 50) };
        var h1 = Ui.L("تنظیمات اتصال", 13f, FontStyle.Bold); h1.SetBounds(M, 12, 240, 32); h1.TextAlign = ContentAlignment.MiddleLeft;
        var h2 = Ui.L("اتصال نرم‌افزار حسابداری  •  نسخهٔ " + Worker.Version, 8.5f, color: Brand.Muted); h2.SetBounds(M, 44, 240, 22); h2.TextAlign = ContentAlignment.MiddleLeft;
        hdr.Controls.AddRange(new Control[] { logo, h1, h2 });
        Controls.Add(hdr);
        Controls.Add(new Panel { BackColor = Brand.Orange, Bounds = new Rectangle(0, 78, W, 3) });

        // کارت وضعیت
        var card = new CardPanel { Bounds = new Rectangle(M, 98, W - M * 2, 156) };
        int cw = card.Width;
        // Puts the status dot 34 pixels in from the card's right edge, next to the right-aligned
        // title.
        _dot.Location = new Point(cw - 18 - 16, 24);
        _title.SetBounds(18, 14, cw - 18 - 44, 34); _title.TextAlign = ContentAlignment.MiddleRight;
        _sub.SetBounds(18, 48, cw - 36, 24); _sub.TextAlign = ContentAlignment.MiddleRight; _sub.AutoEllipsis = true;
        _account.SetBounds(18, 78, cw - 36, 24); _account.TextAlign = ContentAlignment.MiddleRight;
        _sepidar.SetBounds(18, 102, cw - 36, 24); _sepidar.TextAlign = ContentAlignment.MiddleRight; _sepidar.AutoEllipsis = true;
        _id.SetBounds(18, 126, cw - 36, 22); _id.TextAlign = ContentAlignment.MiddleRight;
        card.Controls.AddRange(new Control[] { _dot, _title, _sub, _account, _sepidar, _id });
        Controls.Add(card);

        // کارت عمل‌ها
        var act = new CardPanel { Bounds = new Rectangle(M, 268, W - M * 2, 176) };
        cw = act.Width;
        // Splits the actions card into two equal buttons with 18-pixel margins and a 10-pixel gap:
        // (520 - 36 - 10) / 2 = 237 pixels each.
        int bw = (cw - 18 * 2 - 10) / 2;
        _testBtn.SetBounds(cw - 18 - bw, 16, bw, 42);
        _pairBtn.SetBounds(18, 16, bw, 42);
        // The unpair button takes the same bounds as the pair button; RefreshStatus shows only one
        // of them at a time, chosen by whether a token is saved.
        _unpair.SetBounds(18, 16, bw, 42);
        _testBtn.Click += (_, _) => Test();
        _pairBtn.Click += async (_, _) =>
        {
            // Waits for the subscriber's pairing work to finish, so the status redraw that follows
            // sees its result; with no subscriber it only refreshes.
            if (PairRequested != null) await PairRequested();
            RefreshStatus();
        };
        _result.SetBounds(18, 66, cw - 36, 74); _result.TextAlign = ContentAlignment.TopRight;
        _code.SetBounds(cw - 18 - 200, 66, 200, 32);
        _code.Font = new Font("Consolas", 14f, FontStyle.Bold); _code.TextAlign = HorizontalAlignment.Center; _code.RightToLeft = RightToLeft.No;
        _code.CharacterCasing = CharacterCasing.Upper; _code.MaxLength = 20; // _code.PlaceholderText = "XXXX-XXXX";
        _code.Visible = false;
        // Enter in the code box starts pairing, and the key press is suppressed.
        _code.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; PairByCode(); } };
        _codeBtn.SetBounds(cw - 18 - 200 - 10 - 110, 64, 110, 36);
        _codeBtn.Click += (_, _) => PairByCode();
        _byCode.SetBounds(18, 146, cw - 36, 22); _byCode.TextAlign = ContentAlignment.MiddleLeft;
        _byCode.Font = Brand.F(8.5f); _byCode.BackColor = Color.Transparent;
        _byCode.LinkColor = _byCode.ActiveLinkColor = Brand.Orange;
        _unpair.Click += (_, _) => Unpair();
        _byCode.LinkClicked += (_, _) =>
        {
            // Toggles the code box and its button together and hides the result label while they
            // are shown, because the code box sits over the same area as the result text.
            _code.Visible = _codeBtn.Visible = !_code.Visible;
            _result.Visible = !_code.Visible;
            if (_code.Visible) _code.Focus();
        };
        act.Controls.AddRange(new Control[] { _testBtn, _pairBtn, _result, _code, _codeBtn, _unpair, _byCode });
        Controls.Add(act);

        // آخرین فعالیت‌ها
        var logCard = new CardPanel { Bounds = new Rectangle(M, 458, W - M * 2, 214) };
        var lh = Ui.L("آخرین فعالیت‌ها", 10.5f, FontStyle.Bold);
        lh.SetBounds(18, 10, logCard.Width - 36, 28); lh.TextAlign = ContentAlignment.MiddleRight;
        _activity.SetBounds(14, 44, logCard.Width - 28, 160);
        _activity.BorderStyle = BorderStyle.None; _activity.DrawMode = DrawMode.OwnerDrawFixed;
        _activity.ItemHeight = 32; _activity.IntegralHeight = false;
        _activity.DrawItem += DrawActivity;
        logCard.Controls.AddRange(new Control[] { lh, _activity });
        Controls.Add(logCard);

        ResumeLayout(false);
        RefreshStatus();
    }

    public event Action? Changed;
    public event Func<Task>? PairRequested;

    public void RefreshStatus()
    {
        // Returns early once the form is disposed, so a call after closing does not touch disposed
        // controls.
        if (IsDisposed) return;
        var cfg = AgentConfig.Load();
        var st = AgentStatus.Load();
        // A saved encrypted token is the only test for "connected"; the service is queried only in
        // that case.
        bool connected = cfg.TokenEnc != null;
        bool running = connected && Installer.ServiceRunning();
        // Contact counts as fresh only if it was under 90 seconds ago; for example, a contact 45
        // seconds ago is fresh and one 120 seconds ago is not.
        bool fresh = st.LastContact is { } lc && (DateTime.Now - lc).TotalSeconds < 90;
        // The checks run in order and the first match wins: not connected, then service stopped,
        // then fully ready, then contact without the SQL check, then still trying with the last
        // error.
        if (!connected)
            Set(Brand.Muted, "هنوز به کاریا وصل نیست", "در پنجرهٔ اصلی وارد کاریا شوید تا این سیستم خودکار وصل شود.");
        else if (!running)
            Set(Brand.Red, "سرویس اجرا نمی‌شود", "«تست اتصال» را بزنید یا سیستم را یک بار ری‌استارت کنید.");
        else if (st.Connected && fresh && st.SqlOk)
            Set(Brand.Green, "متصل و آماده", "آخرین ارتباط: " + Ago(st.LastContact));
        else if (st.Connected && fresh)
            Set(Brand.Amber, "به کاریا وصل است، نرم‌افزار حسابداری نه", st.SqlError ?? "");
        else
            Set(Brand.Amber, "در حال تلاش برای اتصال…", st.LastError ?? "");

        _account.Text = connected ? "حساب کاریا: " + (cfg.AccountName ?? "—") : "";
        // Lists each database by its company, falling back to its name, and adds its version when
        // that field is present; with no databases it shows a dash only when connected.
        _sepidar.Text = st.Databases is { Count: > 0 } dbs ? "نرم‌افزار حسابداری: " + string.Join("، ", dbs.Select(d => $"{d["company"] ?? d["name"]}" + (d["softwareVersion"] is { } v ? $" (نسخهٔ {v})" : ""))) : (connected ? "نرم‌افزار حسابداری: —" : "");
        _id.Text = cfg.AgentId != null ? "شناسهٔ این نصب: " + cfg.AgentId : "";

        _pairBtn.Visible = _byCode.Visible = !connected;
        _unpair.Visible = connected;
        // Once connected, the code entry is forced hidden and the result label restored, even if
        // the user had opened the code box.
        if (connected) { _code.Visible = _codeBtn.Visible = false; _result.Visible = true; }

        // آخرین فعالیت‌ها (فقط در صورت تغییر بازسازی شود)
        var items = st.Recent.Cast<object>().ToArray();
        // Rebuilds the activity list only when the item count changes or the newest item's time
        // differs, which avoids flicker on repeated refreshes.
        if (_activity.Items.Count != items.Length ||
            (items.Length > 0 && _activity.Items.Count > 0 && !Equals(((AgentStatus.ActivityItem)items[0]).Time, ((AgentStatus.ActivityItem)_activity.Items[0]).Time)))
        {
            _activity.BeginUpdate(); _activity.Items.Clear(); _activity.Items.AddRange(items); _activity.EndUpdate();
        }
    }

    private void Set(Color c, string title, string sub) { _dot.DotColor = c; _title.Text = title; _sub.Text = sub; }

    /// <summary>
    /// With 150 seconds elapsed this gives "2 minutes ago"; under 60 seconds gives "just now"; from
    /// one hour on it gives the clock time.
    /// </summary>
    private static string Ago(DateTime? t)
    {
        if (t == null) return "—";
        var d = (DateTime.Now - t.Value).TotalSeconds;
        return d < 60 ? "همین الان" : d < 3600 ? $"{(int)(d / 60)} دقیقه پیش" : t.Value.ToString("HH:mm");
    }

    private void DrawActivity(object? s, DrawItemEventArgs e)
    {
        // Clears the row to white before the index check, so a call with no valid item still
        // paints a blank row.
        e.Graphics.FillRectangle(Brushes.White, e.Bounds);
        if (e.Index < 0 || _activity.Items[e.Index] is not AgentStatus.ActivityItem item) return;
        var r = e.Bounds;
        using var dot = new SolidBrush(item.Ok ? Brand.Green : Brand.Red);
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        e.Graphics.FillEllipse(dot, r.Right - 14, r.Top + 12, 8, 8);
        string time = item.Time.ToString("HH:mm"), date = Jalali.ToJalali(item.Time);
        // Pairs the time with the Jalali date from its sixth character onward.
        string left = time + "  " + date[5..];
        using var f1 = Brand.F(8.5f); using var f2 = Brand.F(9f);
        TextRenderer.DrawText(e.Graphics, left, f1, new Rectangle(r.Left + 2, r.Top, 96, r.Height), Brand.Muted, TextFormatFlags.VerticalCenter);
        // The summary takes the space between the 96-pixel time column and the status dot, and is
        // cut with an ellipsis when too long.
        TextRenderer.DrawText(e.Graphics, item.Summary, f2, new Rectangle(r.Left + 98, r.Top, r.Width - 98 - 22, r.Height),
            Brand.Navy, TextFormatFlags.Right | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.RightToLeft);
        using var sep = new Pen(Brand.Bg);
        e.Graphics.DrawLine(sep, r.Left, r.Bottom - 1, r.Right, r.Bottom - 1);
    }

    public async void Test()
    {
        // Disables the test button and hides any open code box, so the step results are visible
        // when they arrive.
        Busy(_testBtn, true, "در حال تست…"); _result.Text = ""; _result.Visible = true; _code.Visible = _codeBtn.Visible = false;
        // Runs on a background task so the window stays responsive while the elevated process
        // runs; the reply is read as a JSON object.
        var r = await Task.Run(() => Installer.RunElevated("--selftest"));
        Busy(_testBtn, false, "تست اتصال");
        // A reply with a steps array shows one marked line per step, and its colour follows the
        // overall ok flag; any other reply shows its message in red.
        if (r["steps"] is JsonArray steps)
        {
            _result.Text = string.Join("\n", steps.Select(s => $"{(s!["ok"]!.GetValue<bool>() ? "✓" : "✗")} {s["name"]}: {s["detail"]}"));
            _result.ForeColor = r["ok"]!.GetValue<bool>() ? Brand.Green : Brand.Red;
        }
        else { _result.Text = r["message"]?.ToString(); _result.ForeColor = Brand.Red; }
        // Refreshes the status first, so Changed subscribers run after this dialog already shows
        // the new state.
        RefreshStatus(); Changed?.Invoke();
    }

    private async void PairByCode()
    {
        var code = _code.Text.Trim();
        // A trimmed code shorter than six characters is rejected before any elevated process
        // starts.
        if (code.Length < 6) { Ui.Msg(this, "کد اتصال را کامل وارد کنید.", false); return; }
        Busy(_codeBtn, true, "…");
        var r = await Task.Run(() => Installer.RunElevated("--setup", code));
        Busy(_codeBtn, false, "اتصال");
        // A missing ok field counts as failure, so the message box is shown as an error.
        Ui.Msg(this, r["message"]?.ToString() ?? "", r["ok"]?.GetValue<bool>() == true);
        RefreshStatus(); Changed?.Invoke();
    }

    private async void Unpair()
    {
        // Nothing runs unless the user answers Yes to the confirmation.
        if (Ui.Ask(this, "اتصال این سیستم به کاریا قطع شود؟ برای اتصال دوباره باید دوباره وارد شوید.", "قطع اتصال", true) != DialogResult.Yes) return;
        var r = await Task.Run(() => Installer.RunElevated("--unpair"));
        Ui.Msg(this, r["message"]?.ToString() ?? "", r["ok"]?.GetValue<bool>() == true);
        RefreshStatus(); Changed?.Invoke();
    }

    /// <summary>
    /// Disables the given button, relabels it and sets the wait cursor; call it again with false to
    /// restore the button.
    /// </summary>
    private void Busy(BrandButton b, bool busy, string text) { b.Enabled = !busy; b.Text = text; UseWaitCursor = busy; }
}
