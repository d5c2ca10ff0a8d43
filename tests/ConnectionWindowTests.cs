using System.Runtime.ExceptionServices;

namespace QuameRo.Tests;

/// <summary>
/// The connection window's jobs, opened through the main window as its header button opens it; its Installer
/// calls run the real actions (a QuameRo.exe child) against the stand-ins.
/// </summary>
public class ConnectionWindowTests
{
    const string Unpaired = "هنوز به کاریا وصل نیست";

    // Mono's WindowsFormsSynchronizationContext posts to the first UI thread of the process, so every test
    // shares one STA thread with a message loop, as the program has one.
    static readonly Lazy<Control> UiThread = new(() =>
    {
        var c = new TaskCompletionSource<Control>();
        var t = new Thread(() => { var h = new Control(); h.CreateControl(); c.SetResult(h); Application.Run(); }) { IsBackground = true };
        t.SetApartmentState(ApartmentState.STA);
        t.Start();
        return c.Task.Result;
    });

    /// <summary>Opens the main window and, from it, the connection window, then runs the body on the UI thread.</summary>
    static void OnWindow(Func<ConnectionForm, Task> body)
    {
        var done = new TaskCompletionSource<Exception?>();
        UiThread.Value.BeginInvoke(new Action(async () =>
        {
            var main = new MainForm(false);
            main.Show();
            var conn = main.OpenConnection();
            try { await body(conn); done.SetResult(null); } catch (Exception e) { done.SetResult(e); }
            conn.Close(); main.Close();
        }));
        Assert.True(done.Task.Wait(TimeSpan.FromMinutes(4)), "the window's jobs did not finish");
        if (done.Task.Result is { } error) ExceptionDispatchInfo.Capture(error).Throw();
    }

    static IEnumerable<Control> All(Control c) => c.Controls.Cast<Control>().SelectMany(x => All(x).Prepend(x));
    static bool Shows(Form f, string text) => All(f).Any(c => c.Visible && c.Text == text);
    static void Click(Form f, string text) => All(f).OfType<Button>().Single(b => b.Visible && b.Text == text).PerformClick();

    /// <summary>Waits with the message loop running (the actions finish on it).</summary>
    static async Task Until(Func<bool> condition, string what, int seconds = 90)
    {
        for (var end = DateTime.Now.AddSeconds(seconds); !condition(); await Task.Delay(200))
            Assert.True(DateTime.Now < end, "timed out waiting for: " + what);
    }

    /// <summary>Mono shows Ui.Msg/Ask as modal forms: press the given button of the one open; gives its title.</summary>
    static async Task<string> Answer(string button)
    {
        Form? box = null;
        await Until(() => (box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f is not MainForm and not ConnectionForm)) != null, "a message box");
        Click(box!, button);
        await Until(() => !Application.OpenForms.Cast<Form>().Contains(box), "the box to close");
        return box!.Text;
    }

    static void Pair()
    {
        var r = Installer.RunElevated("--setup", Stubs.NewCode());
        Assert.True(r["ok"]!.GetValue<bool>(), r["message"]?.ToString());
    }
    static void Unpair() => Installer.RunElevated("--unpair");

    [Fact]
    public void Status_card_shows_unpaired_then_connected_and_ready()
    {
        Stubs.FreshConfig();
        try
        {
            OnWindow(async f =>
            {
                Assert.True(Shows(f, Unpaired));
                await Task.Run(Pair);
                // Nothing but the main window's timer refreshes the open window.
                await Until(() => Shows(f, "متصل و آماده") && Shows(f, "حساب کاریا: شرکت آزمون"), "connected and ready");
            });
        }
        finally { Unpair(); }
    }

    [Fact]
    public void Connect_by_code_pairs_this_system()
    {
        Stubs.FreshConfig();
        try
        {
            OnWindow(async f =>
            {
                // LinkLabel has no PerformClick: raise its click as a mouse click does.
                var link = All(f).OfType<LinkLabel>().Single();
                typeof(LinkLabel).GetMethod("OnLinkClicked", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!
                    .Invoke(link, [new LinkLabelLinkClickedEventArgs(link.Links[0])]);
                All(f).OfType<TextBox>().Single(b => b.Visible).Text = Stubs.NewCode();
                Click(f, "اتصال");
                await Answer("OK");
                await Until(() => Shows(f, "حساب کاریا: شرکت آزمون"), "the account");
            });
            Assert.NotNull(AgentConfig.Load().TokenEnc);
            Assert.True(Installer.ServiceRunning());
        }
        finally { Unpair(); }
    }

    [Fact]
    public void Connect_this_system_pairs_through_the_sites_page()
    {
        Stubs.FreshConfig();
        try
        {
            OnWindow(async f =>
            {
                // The main window's page (the portal stand-in's, signed in) answers with a pairing code of its account.
                Click(f, "وصل کردن این سیستم");
                await Answer("OK");
                await Until(() => Shows(f, "حساب کاریا: شرکت آزمایشی"), "the signed-in account");
            });
        }
        finally { Unpair(); }
    }

    [Fact]
    public void Test_connection_shows_the_self_tests_steps()
    {
        Stubs.FreshConfig();
        OnWindow(async f =>
        {
            Click(f, "تست اتصال");
            Label? result = null;
            await Until(() => (result = All(f).OfType<Label>().FirstOrDefault(l => l.Text.StartsWith("✗") || l.Text.StartsWith("✓"))) != null, "the steps");
            var lines = result!.Text.Split('\n');
            // Unpaired: the pairing, the service and the portal fail; the database (the stand-in) is found.
            Assert.Equal(["✗", "✗", "✗", "✓"], lines.Select(l => l.Substring(0, 1)));
            Assert.StartsWith("✗ تنظیمات و اتصال: ", lines[0]);
            Assert.True(Shows(f, "تست اتصال"));
        });
    }

    [Fact]
    public void Unpair_asks_and_unpairs()
    {
        Stubs.FreshConfig();
        Pair();
        try
        {
            OnWindow(async f =>
            {
                // The question opens inside the click: answer it from the loop its dialog runs.
                var asked = Answer("Yes");
                Click(f, "قطع اتصال این سیستم");
                Assert.Equal("قطع اتصال", await asked);
                await Answer("OK");
                await Until(() => Shows(f, Unpaired), "unpaired");
            });
            Assert.Null(AgentConfig.Load().TokenEnc);
            Assert.Contains("1060", Installer.Sc("query"));
        }
        finally { Unpair(); }
    }

    [Fact]
    public void Recent_activity_lists_the_status_files_items()
    {
        Stubs.FreshConfig();
        var st = new AgentStatus();
        st.Add("query", true, "گزارش تراز");
        st.Add("voucher", false, "سند ثبت نشد");
        st.Save();
        OnWindow(f =>
        {
            var items = All(f).OfType<ListBox>().Single().Items.Cast<AgentStatus.ActivityItem>();
            Assert.Equal(["سند ثبت نشد", "گزارش تراز"], items.Select(i => i.Summary));
            return Task.CompletedTask;
        });
    }
}
