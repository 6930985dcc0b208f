/*
 * Drives MainWindow on the headless platform. Each test opens it while a class handler records
 * every window that opens, then finds controls by name or buttons by their text. The tests check
 * the connection-type list, which input field each type enables, the IP box's filtering and border
 * colour, and the error dialog shown when Start is pressed with no port chosen. Open and Click are
 * also used by the simulator tests.
 */
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.VisualTree;
using Xunit;

namespace Datalogger_SIM.Tests;

public class MainWindowTests
{
    /// <summary>Shows a new MainWindow and records every window that opens after it.</summary>
    internal static MainWindow Open(List<Window> opened)
    {
        // The handler is registered on the Window class, so dialogs and simulator windows opened
        // later are caught too. MainWindow is recorded as well, which is why the tests filter it
        // out with w != window.
        Window.WindowOpenedEvent.AddClassHandler(typeof(Window), (s, _) => opened.Add((Window)s!));
        var window = new MainWindow();
        window.Show();
        return window;
    }

    [AvaloniaFact]
    public void Start_shows_the_connection_types_and_the_start_button()
    {
        var window = Open(new List<Window>());
        Assert.Equal("Datalogger_SIM", window.Title);
        Assert.Equal(new[] { "TCP/IP", "Serial" }, window.FindControl<ListBox>("connTypeList")!.Items.Cast<string>());
        Assert.Contains(window.GetVisualDescendants().OfType<Button>(), b => (string?)b.Content == "Start Simulator");
    }

    [AvaloniaFact]
    public void Connection_type_enables_its_own_field_and_may_be_deselected()
    {
        var window = Open(new List<Window>());
        var list = window.FindControl<ListBox>("connTypeList")!;
        var com = window.FindControl<ComboBox>("comPortComboBox")!;
        var ip = window.FindControl<TextBox>("ipAddressTextBox")!;

        list.SelectedItem = "Serial";
        Assert.True(com.IsEnabled);
        Assert.False(ip.IsEnabled);
        list.SelectedItem = "TCP/IP";
        Assert.False(com.IsEnabled);
        Assert.True(ip.IsEnabled);
        // Clearing the selection must throw nothing and must leave the window open.
        list.SelectedItem = null;
        Assert.True(window.IsVisible);
    }

    [AvaloniaFact]
    public void Ip_box_takes_digits_and_dots_and_colours_its_border()
    {
        var window = Open(new List<Window>());
        var ip = window.FindControl<TextBox>("ipAddressTextBox")!;
        ip.Focus();
        // Each character goes in as its own text input. The expected "300.1" shows that letters
        // are dropped but an out-of-range octet is kept, and the red border then marks the address
        // as invalid.
        foreach (char c in "300a.1b") window.KeyTextInput(c.ToString());
        Assert.Equal("300.1", ip.Text);
        Assert.Equal(Brushes.Red, ip.BorderBrush);

        ip.Text = "";
        foreach (char c in "10.0.0.1") window.KeyTextInput(c.ToString());
        Assert.Equal("10.0.0.1", ip.Text);
        Assert.Equal(Brushes.Green, ip.BorderBrush);
    }

    [AvaloniaFact]
    public void Start_without_a_port_shows_an_error_and_no_simulator()
    {
        var opened = new List<Window>();
        var window = Open(opened);
        Click(window, "Start Simulator");

        var dialog = Assert.Single(opened, w => w != window);
        // The dialog's content must be a bare TextBlock holding the message.
        Assert.Equal("Please select a COM port first.", ((TextBlock)dialog.Content!).Text);
        Assert.DoesNotContain(opened, w => w is Simulator_Window);
        dialog.Close();
    }

    /// <summary>
    /// Raising Button.ClickEvent directly runs the button's click handlers without any pointer
    /// input. First throws if no button has this exact text.
    /// </summary>
    internal static void Click(Window window, string content) =>
        window.GetVisualDescendants().OfType<Button>().First(b => (string?)b.Content == content)
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
}
