using System.Diagnostics;
using System.Drawing;

namespace QuameRo.Tests;

public class ScreenshotTests
{
    /// <summary>--screenshot ends with Environment.Exit, so it runs as its own process, as a user runs it.</summary>
    [Fact]
    public void Screenshot_of_the_connection_window_holds_its_pixels()
    {
        Stubs.FreshConfig();
        var png = Path.Combine(Path.GetTempPath(), "quamero-conn.png");
        File.Delete(png);
        using (var p = Process.Start(new ProcessStartInfo("mono", $"\"{Stubs.Exe}\" --screenshot \"{png}\" conn") { UseShellExecute = false })!)
        {
            Assert.True(p.WaitForExit(60000));
            Assert.Equal(0, p.ExitCode);
        }
        using var bmp = new Bitmap(png);
        // The orange line under the header (y 78-80), and the "تست اتصال" button (x 285-522, y 284-326) left of its text.
        Assert.Equal(Brand.Orange.ToArgb(), bmp.GetPixel(10, 79).ToArgb());
        Assert.Equal(Brand.Navy.ToArgb(), bmp.GetPixel(300, 305).ToArgb());
    }
}
