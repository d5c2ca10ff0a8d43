/*
 * Chooses the process mode from the command-line arguments. The modes are a hosted Windows service
 * running Worker, installer actions, a console CLI, a debug screenshot of one form, or the
 * tray/desktop UI. The screenshot and UI paths run on a dedicated STA thread because WinForms
 * requires one. The CLI loads AgentConfig and prints one JSON result per run. The UI holds a named
 * mutex so that a second copy started from the installed executable exits quietly.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Hosting.WindowsServices;
using Microsoft.Extensions.Logging;
using QuameRo;

internal class Program
{
    static async Task<int> Main(string[] args)
    {
        // Service mode runs with an explicit --service flag, or with no arguments when the process
        // was started by the service control manager.
        if ((args.Length > 0 && args[0] == "--service") || (args.Length == 0 && WindowsServiceHelpers.IsWindowsService()))
        {
            var b = Host.CreateApplicationBuilder(args);
            b.Services.AddWindowsService(o => o.ServiceName = "VelverenSepidarAgent");
            b.Services.AddHostedService<Worker>();
            if (OperatingSystem.IsWindows())
                b.Logging.AddEventLog(s => s.SourceName = "VelverenSepidarAgent");
            await b.Build().RunAsync();
            return 0;
        }
        if (args.Length > 0 && args[0] is "--setup" or "--selftest" or "--unpair" or "--install-update")
            return Installer.RunAction(args);
        if (args.Length > 0 && args[0] == "--cli") return Cli(args.Skip(1).ToArray());
        if (args.Length > 1 && args[0] == "--screenshot")
            return RunInSta(() => Screenshot(args));
        return RunInSta(() => Ui(args));
    }

    static int RunInSta(Func<int> f)
    {
        int rc = 0;
        // The lambda captures the exit code, and it is read after Join, so the caller gets f's
        // return value.
        var t = new Thread(() => { rc = f(); });
        t.SetApartmentState(ApartmentState.STA);
        t.Start();
        t.Join();
        return rc;
    }

    // دیباگ: نمایش مستقیم فرم و گرفتن عکس بدون تکیه به کار تصادفی تعاملات
    // screenshot <out.png> [mainform|conn] [ms]
    internal static int Screenshot(string[] args)
    {
        ApplicationConfiguration.Initialize();
        System.Windows.Forms.Form f = (args.Length > 2 && args[2] == "conn")
            ? new ConnectionForm()
            : new MainForm(false);
        f.StartPosition = FormStartPosition.Manual;
        f.Location = new System.Drawing.Point(20, 20);
        f.TopMost = true;
        f.Show();
        // The optional fourth argument is the wait in milliseconds. Messages are pumped in 100 ms
        // steps, so the default of 1500 gives 15 rounds before the capture.
        int wait = args.Length > 3 ? int.Parse(args[3]) : 1500;
        for (int i = 0; i < wait / 100; i++) { Application.DoEvents(); Thread.Sleep(100); }
        using var bmp = new System.Drawing.Bitmap(f.Width, f.Height);
        using (var g = System.Drawing.Graphics.FromImage(bmp))
        {
            nint dc = g.GetHdc();
            PrintWindow(f.Handle, dc, 2);
            g.ReleaseHdc(dc);
        }
        bmp.Save(args[1]);
        // Exit ends the process here, so the return below is never reached.
        Environment.Exit(0);
        return 0;
    }

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    internal static extern bool PrintWindow(nint hwnd, nint hdc, uint flags);

    internal static int Ui(string[] args)
    {
        int wp = Array.IndexOf(args, "--wait-pid");
        // With --wait-pid N, waits up to 15 seconds for that process to end. A process that is
        // missing or has already exited is ignored.
        if (wp >= 0 && wp + 1 < args.Length && int.TryParse(args[wp + 1], out int pid))
        {
            try { System.Diagnostics.Process.GetProcessById(pid).WaitForExit(15000); }
            catch { }
        }
        // The mutex is held until Ui returns. If another instance already owns it, only a copy
        // running from the installed executable path exits; copies started elsewhere continue.
        using var appMutex = new Mutex(true, @"Global\VelverenSepidarUi", out bool created);
        if (!created)
        {
            if (string.Equals(Path.GetFullPath(Environment.ProcessPath!), Path.GetFullPath(Installer.InstalledExe), StringComparison.OrdinalIgnoreCase))
                return 0;
        }
        ApplicationConfiguration.Initialize();
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        // Every UI-thread exception is appended to ui-errors.log under local application data, and
        // logging failures are swallowed. COM errors also ask the current MainForm instance, if
        // one exists, to recover.
        Application.ThreadException += (_, e) =>
        {
            try
            {
                File.AppendAllText(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VelverenSepidar", "ui-errors.log"),
                    $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {e.Exception}{Environment.NewLine}{Environment.NewLine}");
            }
            catch { }
            if (e.Exception is System.Runtime.InteropServices.InvalidComObjectException
                || e.Exception is System.Runtime.InteropServices.COMException)
                MainForm.Instance?.Recover();
        };
        Application.Run(new MainForm(args.Contains("--tray")));
        return 0;
    }

    internal static int Cli(string[] a)
    {
        var opts = new System.Text.Json.JsonSerializerOptions { WriteIndented = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
        // Attaching to the parent process's console lets the JSON output and errors reach the
        // terminal that launched this process.
        AttachConsole(-1);
        try
        {
            var cfg = AgentConfig.Load();
            // Missing arguments, such as a[1], throw inside the try, so every failure prints an
            // ERROR line and returns exit code 1. The run-once command always executes with commit
            // false.
            System.Text.Json.Nodes.JsonNode result = a[0] switch
            {
                "test" => cfg.Connector().Info(),
                "discover" => DatabaseDiscovery.Scan(cfg, true).ToJson(),
                "invoice-diagnostics" => cfg.Db().InvoiceDiagnostics(a[1]),
                "dns" => new System.Text.Json.Nodes.JsonObject
                {
                    ["resolved"] = string.Join(",", SmartDns.Resolve(a[1]).Result),
                    ["direct_8888"] = string.Join(",", SmartDns.Direct(a[1], "8.8.8.8").Result),
                    ["https"] = new HttpClient(SmartDns.Handler()).GetAsync("https://" + a[1] + "/login").Result.StatusCode.ToString(),
                },
                "run-once" => cfg.Connector().Execute(a[1], a[2], a.Length > 3 ? System.Text.Json.Nodes.JsonNode.Parse(a[3])!.AsObject() : new System.Text.Json.Nodes.JsonObject(), false),
                _ => throw new AgentError("unknown")
            };
            Console.WriteLine(result.ToJsonString(opts));
            return 0;
        }
        catch (Exception e) { Console.Error.WriteLine("ERROR: " + e.Message); return 1; }
    }

    [System.Runtime.InteropServices.DllImport("kernel32.dll")]
    internal static extern bool AttachConsole(int pid);
}

internal static class ApplicationConfiguration
{
    /// <summary>
    /// Must run before any form is created, as Screenshot and Ui both ensure.
    /// </summary>
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // Application.SetHighDpiMode(HighDpiMode.SystemAware);
    }
}
