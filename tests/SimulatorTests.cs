/*
 * Runs Simulator_Window against a pseudo-terminal. Line opens the pair through libc and gives the
 * slave path to the simulator as its port name. It reads the master side without blocking,
 * collecting what the program sends while pumping the UI dispatcher. Tests preset the static
 * DataMap read and write maps, write device frames into the line, then wait in Until for the
 * expected bytes or the expected UI text. Frame builds incoming frames, DataFrame builds the
 * outgoing ones, and Led finds a digital-input rectangle by its 1-based number.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using Xunit;

namespace Datalogger_SIM.Tests;

/// <summary>
/// The simulator on a pseudo-terminal whose other end the test holds, playing the device.
/// </summary>
public class SimulatorTests
{
    /// <summary>
    /// The bytes expected at the start of each poll; the close test relies on each cycle being this
    /// request followed by a 102-byte data frame.
    /// </summary>
    private static readonly byte[] Request = { 0x01, 0x03, 0x00, 0x00, 0x00, 0x5F };

    [AvaloniaFact]
    public void Start_opens_the_simulator_on_the_picked_port_and_it_polls()
    {
        // A fresh map, so earlier tests leave nothing in the static WriteMap; the three values set
        // here reappear in the expected data frame below.
        DataMap.WriteMap = new FullMap();
        DataMap.WriteMap.DigitalInputs[9].Status = true;
        DataMap.WriteMap.AnalogInputs[0].Value = 0x1234;
        DataMap.WriteMap.FiveKHZinputs[7].Value = 0x0102;
        using var line = new Line();
        var opened = new List<Window>();
        var window = MainWindowTests.Open(opened);
        var com = window.FindControl<ComboBox>("comPortComboBox")!;
        // The pseudo-terminal path is the combo box's only item, so Start uses that port.
        com.ItemsSource = new[] { line.Path };
        com.SelectedIndex = 0;
        MainWindowTests.Click(window, "Start Simulator");

        var sim = Assert.IsType<Simulator_Window>(Assert.Single(opened, w => w != window));
        line.Window = sim;
        Assert.Equal(WindowState.Maximized, sim.WindowState);
        // Offsets 7, 70-71 and 100-101 carry the three values preset above. Holds matches hex
        // text, so the request and this frame must arrive back to back.
        var data = DataFrame(d => { d[7] = 0x02; d[70] = 0x12; d[71] = 0x34; d[100] = 0x01; d[101] = 0x02; });
        Assert.True(line.Until(() => line.Holds(Request.Concat(data).ToArray())));
        // Speed reads the slave's termios, so this checks the output rate the simulator set on the
        // port.
        Assert.Equal(0x1001u /* B57600 */, line.Speed);
    }

    [AvaloniaFact]
    public void Frames_from_the_device_are_gathered_decoded_shown_and_logged()
    {
        DataMap.ReadMap = new FullMap();
        using var line = new Line();
        var sim = Show(line);
        // This frame differs from a valid one only in its last byte. The DigitalInputs[6] assert
        // below shows that its 0x40 at byte 4 is never applied.
        var badFooter = Frame(f => f[4] = 0x40);
        badFooter[100] = 0x00;
        var good = Frame(f => { f[4] = 0x10; f[69] = 253; f[79] = 120; f[85] = 1; f[98] = 2; });

        // Three stray bytes lead the stream, and the good frame is split across two writes 100 ms
        // apart. The reader must skip the junk, drop the bad frame and reassemble the good one.
        line.Write(new byte[] { 0xFF, 0x00, 0x13 }.Concat(badFooter).Concat(good[..50]).ToArray());
        Thread.Sleep(100);
        line.Write(good[50..]);
        var debugs = sim.FindControl<TextBox>("debugs")!;
        Assert.True(line.Until(() => debugs.Text?.Contains("AI 1 , 25.3") == true));

        Assert.True(DataMap.ReadMap.DigitalInputs[4].Status);
        Assert.False(DataMap.ReadMap.DigitalInputs[6].Status);
        // LED numbers are 1-based, so LED 5 shows DigitalInputs[4]: red when on, gray when off.
        Assert.Equal(Brushes.Red, Led(sim, 5).Fill);
        Assert.Equal(Brushes.Gray, Led(sim, 7).Fill);
        Assert.Equal("25.3", sim.FindControl<TextBlock>("con1Txt")!.Text);
        Assert.Equal("120", sim.FindControl<TextBlock>("con6Txt")!.Text);
        Assert.Equal(Brushes.LimeGreen, sim.FindControl<Rectangle>("hz1")!.Fill);
        Assert.Equal(Brushes.Gray, sim.FindControl<Rectangle>("hz2")!.Fill);
        Assert.Equal(Brushes.LimeGreen, sim.FindControl<Rectangle>("hz8")!.Fill);
        Assert.Contains("DI 5 , ON", debugs.Text);
        Assert.DoesNotContain("DI 7 ,", debugs.Text);
        Assert.Contains("5kHz 8 , ON  (512)", debugs.Text);
    }

    [AvaloniaFact]
    public void Led_click_slider_and_toggle_change_the_next_data_frame()
    {
        DataMap.ReadMap = new FullMap();
        DataMap.WriteMap = new FullMap();
        using var line = new Line();
        var sim = Show(line);
        var led = Led(sim, 5);
        // The LED lies below the headless screen's 768 pixels, so the press is raised on it.
        led.RaiseEvent(new PointerPressedEventArgs(led, new Pointer(1, PointerType.Mouse, true), sim, new Point(), 0,
            new PointerPointProperties(RawInputModifiers.LeftMouseButton, PointerUpdateKind.LeftButtonPressed), KeyModifiers.None));
        Assert.Equal(Brushes.Yellow, led.Fill);
        // Per the next assert, the raw slider value 253 is shown divided by ten as 25.3.
        sim.FindControl<Slider>("ai1Slider")!.Value = 253;
        Assert.Equal("25.3", sim.FindControl<TextBlock>("ai1Val")!.Text);
        MainWindowTests.Click(sim, "Toggle");

        // The LED press, the slider and the toggle each land at their own offset. Only this data
        // frame is matched here, not the request before it.
        var data = DataFrame(d => { d[6] = 0x10; d[71] = 253; d[87] = 1; });
        Assert.True(line.Until(() => line.Holds(data)));
        var debugs = sim.FindControl<TextBox>("debugs")!;
        Assert.Contains("DI[5] Changed to ,True", debugs.Text);
        Assert.Contains("AI 1 , RAW:253  DISP:25.3", debugs.Text);
    }

    [AvaloniaFact]
    public void Log_lines_go_to_the_box_and_the_days_csv_and_clear_log_empties_the_box()
    {
        using var line = new Line();
        var sim = Show(line);
        var debugs = sim.FindControl<TextBox>("debugs")!;
        // Until pumps the dispatcher, which lets the start-up log line reach the box.
        Assert.True(line.Until(() => debugs.Text?.Contains("Simulator Started") == true));

        string file = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            "SimulatorLogs", $"SIMULATOR_{DateTime.Now:dd_MM_yyyy}.csv");
        // The first line of the box must also appear in the day's CSV file under
        // Documents/SimulatorLogs.
        Assert.Contains(debugs.Text!.Split(Environment.NewLine)[0], File.ReadAllText(file));
        MainWindowTests.Click(sim, "Clear Log");
        Assert.Equal("", debugs.Text);
    }

    [AvaloniaFact]
    public void Closing_amid_polls_and_replies_closes_the_port_and_stops_polling()
    {
        // Closing races the poll timer and the serial thread, so it is tried again and again.
        for (int i = 0; i < 20; i++)
        {
            using var line = new Line();
            var sim = Show(line);
            // A request has come without its 102-byte data frame: the poll is in its pause.
            Assert.True(line.Until(() => line.Received.Count % (Request.Length + 102) == Request.Length));
            line.Write(Frame(f => f[4] = 1));
            // Sleeping 0, 1 or 2 ms shifts Close against the frame just written, varying the point
            // where it interrupts the simulator.
            Thread.Sleep(i % 3);
            sim.Close();
            // The count is taken right after Close; the wait below keeps draining the master, so
            // any late output is counted.
            int atClose = line.Received.Count;

            // At most the data frame already on its way comes after it; the last round waits past the next tick.
            line.Until(() => false, i == 19 ? 600 : 100);
            Assert.InRange(line.Received.Count, atClose, atClose + 102);
            // serialPort is private, so it is fetched by reflection to confirm that Close left the
            // port closed.
            var port = (SerialPort)typeof(Simulator_Window)
                .GetField("serialPort", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(sim)!;
            Assert.False(port.IsOpen);
        }
    }

    /// <summary>
    /// The window is stored in line.Window, so Line.Dispose closes it before the pseudo-terminal
    /// ends.
    /// </summary>
    private static Simulator_Window Show(Line line)
    {
        line.Window = new Simulator_Window(true, line.Path) { WindowState = WindowState.Maximized };
        line.Window.Show();
        return line.Window;
    }

    private static Rectangle Led(Simulator_Window sim, int number)
    {
        // LEDs are grouped 32 to a panel, and each panel holds its grid as its second child; LED
        // 33 gives panel (33-1)/32 = 1 and index (33-1)%32 = 0.
        var panel = (StackPanel)sim.FindControl<WrapPanel>("digitalGrids")!.Children[(number - 1) / 32];
        return (Rectangle)((UniformGrid)panel.Children[1]).Children[(number - 1) % 32];
    }

    /// <summary>A 101-byte device frame: header 01 03 00 5F, zeros as fill sets them, footer AA CC.</summary>
    private static byte[] Frame(Action<byte[]> fill)
    {
        var frame = new byte[101];
        // Byte 2 stays zero. Fill runs before the footer is written, so it can change header bytes
        // but never bytes 99 and 100.
        frame[0] = 0x01; frame[1] = 0x03; frame[3] = 0x5F;
        fill(frame);
        frame[99] = 0xAA; frame[100] = 0xCC;
        return frame;
    }

    /// <summary>A 102-byte data frame: header 01 06 00 00 00 60, zeros as fill sets them.</summary>
    private static byte[] DataFrame(Action<byte[]> fill)
    {
        var frame = new byte[102];
        // There is no footer and fill runs last, so it may overwrite any byte, the header
        // included.
        frame[0] = 0x01; frame[1] = 0x06; frame[5] = 0x60;
        fill(frame);
        return frame;
    }

    /// <summary>The master side of a pseudo-terminal; its slave's path is the port name.</summary>
    private sealed class Line : IDisposable
    {
        [DllImport("libc")] private static extern int openpty(out int master, out int slave, IntPtr name, IntPtr termp, IntPtr winp);
        [DllImport("libc")] private static extern IntPtr ttyname(int fd);
        [DllImport("libc")] private static extern int fcntl(int fd, int cmd, int arg);
        [DllImport("libc")] private static extern nint read(int fd, byte[] buffer, nint count);
        [DllImport("libc")] private static extern nint write(int fd, byte[] buffer, nint count);
        [DllImport("libc")] private static extern int close(int fd);
        [DllImport("libc")] private static extern int tcgetattr(int fd, byte[] termios);
        [DllImport("libc")] private static extern uint cfgetospeed(byte[] termios);

        private readonly int _master, _slave;
        public readonly string Path;
        public readonly List<byte> Received = new();
        /// <summary>The simulator on this line, closed before the line is.</summary>
        public Simulator_Window? Window;

        public Line()
        {
            // openpty returns 0 on success. The simulator later opens the slave end by the path
            // that ttyname gives.
            Assert.Equal(0, openpty(out _master, out _slave, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero));
            // Without non-blocking mode, read in Until would stall when nothing is pending.
            fcntl(_master, 4 /* F_SETFL */, 0x800 /* O_NONBLOCK */);
            Path = Marshal.PtrToStringAnsi(ttyname(_slave))!;
        }

        /// <summary>The line's output speed as set by the program, a termios B constant.</summary>
        public uint Speed
        {
            get
            {
                // tcgetattr fills a raw 64-byte buffer in place of a typed termios struct, and
                // cfgetospeed reads the speed from it.
                var termios = new byte[64];
                tcgetattr(_slave, termios);
                return cfgetospeed(termios);
            }
        }

        public void Write(byte[] bytes) => write(_master, bytes, bytes.Length);

        /// <summary>
        /// BitConverter gives fixed two-digit groups split by dashes, so a match is always aligned
        /// to whole bytes and contiguous in Received.
        /// </summary>
        public bool Holds(byte[] part) =>
            BitConverter.ToString(Received.ToArray()).Contains(BitConverter.ToString(part));

        /// <summary>Reads what the program sent and runs the UI's queued work until done holds.</summary>
        public bool Until(Func<bool> done, int milliseconds = 3000)
        {
            var buffer = new byte[4096];
            for (var clock = Stopwatch.StartNew(); clock.ElapsedMilliseconds < milliseconds; Thread.Sleep(10))
            {
                // Drains all pending bytes; when nothing is left, the non-blocking read returns 0
                // or -1, which ends the loop.
                for (nint n; (n = read(_master, buffer, buffer.Length)) > 0;) Received.AddRange(buffer[..(int)n]);
                if (done()) return true;
                // Running queued UI jobs lets work posted to the dispatcher, such as log lines,
                // reach the controls between reads.
                Dispatcher.UIThread.RunJobs();
            }
            return false;
        }

        public void Dispose()
        {
            Window?.Close();
            close(_slave);
            close(_master);
        }
    }
}
