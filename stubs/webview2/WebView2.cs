// Stands in for the Microsoft.Web.WebView2 package's WinForms control (the WebView2 runtime, Edge, is a renderer these
// machines lack), with only the members the program calls. A page is loaded over HTTP and shown as its plain text. The
// page's script is its server's: a message posted to the page is POSTed to the page's address, and each JSON message
// the answer holds (one a line) is raised as WebMessageReceived on the UI thread.
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        internal readonly Label Page = new Label { Dock = DockStyle.Fill, Padding = new Padding(24) };

        public WebView2() => Controls.Add(Page);

        public CoreWebView2 CoreWebView2 { get; private set; }
        public Uri Source { get; set; }

        public Task EnsureCoreWebView2Async()
        {
            CoreWebView2 ??= new CoreWebView2(this);
            return Task.CompletedTask;
        }
    }
}

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        internal CoreWebView2WebMessageReceivedEventArgs(string json) => WebMessageAsJson = json;
        public string WebMessageAsJson { get; }
    }

    public class CoreWebView2
    {
        static readonly HttpClient Http = new HttpClient();
        readonly WinForms.WebView2 _view;

        internal CoreWebView2(WinForms.WebView2 view) => _view = view;

        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;

        // The awaits resume on the UI thread that called, as the real control's work does.
        public async void Navigate(string uri)
        {
            _view.Source = new Uri(uri);
            string html;
            try { html = await Http.GetStringAsync(uri); }
            catch (Exception e) { html = e.GetBaseException().Message; }
            var text = Regex.Replace(Regex.Replace(html, "<(script|style|title)[^>]*>.*?</\\1>", "", RegexOptions.Singleline | RegexOptions.IgnoreCase), "<[^>]*>", "\n");
            _view.Page.Text = WebUtility.HtmlDecode(Regex.Replace(text, "\\s*\n\\s*", "\n").Trim());
        }

        public async void PostWebMessageAsJson(string webMessageAsJson)
        {
            string answer;
            try
            {
                var res = await Http.PostAsync(_view.Source, new StringContent(webMessageAsJson, Encoding.UTF8, "application/json"));
                answer = await res.Content.ReadAsStringAsync();
            }
            catch (HttpRequestException) { return; } // a page that is gone hears nothing, as in a browser
            using var lines = new StringReader(answer);
            for (string line; (line = lines.ReadLine()) != null;)
                if (line.Trim().Length > 0) WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(line));
        }
    }
}
