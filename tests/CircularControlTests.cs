/*
 * Draws a Circular_Control with MaxValue 40 in a headless window at the values 0, 39 and 400.
 * After each value it captures a frame and compares the pixels, so every step must change what is
 * drawn.
 */
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Media.Imaging;
using Xunit;

namespace Datalogger_SIM.Tests;

public class CircularControlTests
{
    [AvaloniaFact]
    public void Gauge_draws_its_value_against_MaxValue()
    {
        var gauge = new Circular_Control { MaxValue = 40 };
        var window = new Window { Width = 180, Height = 180, Content = gauge };
        window.Show();

        gauge.SetGaugeValue(0);
        byte[] empty = Pixels(window.CaptureRenderedFrame()!);
        gauge.SetGaugeValue(39);
        byte[] nearlyFull = Pixels(window.CaptureRenderedFrame()!);
        // At 400 the share clamps to 1, so the full ring is drawn, and that must differ from the
        // 39/40 arc drawn for 39.
        gauge.SetGaugeValue(400);
        byte[] full = Pixels(window.CaptureRenderedFrame()!);

        Assert.NotEqual(empty, nearlyFull);
        Assert.NotEqual(nearlyFull, full);
    }

    /// <summary>
    /// Copies the locked bitmap's rows, row padding included, so that two frames can be compared by
    /// content.
    /// </summary>
    private static byte[] Pixels(WriteableBitmap bitmap)
    {
        using var buffer = bitmap.Lock();
        var pixels = new byte[buffer.RowBytes * buffer.Size.Height];
        System.Runtime.InteropServices.Marshal.Copy(buffer.Address, pixels, 0, pixels.Length);
        return pixels;
    }
}
