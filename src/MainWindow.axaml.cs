/*
 * Lets the user pick a connection type, an IP address or a serial port, and then opens a simulator
 * window. The constructor fills the connection-type list and the port list. Choosing a type
 * enables either the port combo box or the IP text box. Keystrokes in the IP box are limited to
 * digits and dots, and each text change colors its border green or red. The button opens a
 * maximized Simulator_Window for the chosen port, or shows an error dialog if no port is selected
 * or the launch throws.
 */
using System;
using System.IO.Ports;
using Avalonia.Controls;
using Avalonia.Interactivity;
using System.Net;
using Avalonia.Input;
using System.Text.RegularExpressions;


namespace Datalogger_SIM;

public partial class MainWindow : Window
{
    public string IpAddress;
    public static readonly string[] connTypes = ["TCP/IP", "Serial"];
    /// <summary>
    /// The pattern is anchored, so a typed chunk passes only if every character is a digit or a
    /// dot; "1a" is rejected whole.
    /// </summary>
    private static readonly Regex _allowed = new(@"^[0-9.]+$");
    private SerialPort serialPort = new();

    public MainWindow()
    {
        InitializeComponent();
        connTypeList.ItemsSource = connTypes;
        // The port names are read once here, so the list reflects the ports present when the
        // window was built.
        comPortComboBox.ItemsSource = SerialPort.GetPortNames();
        // Tunnel routing runs Ip_TextInput before the TextBox's own handler takes the text.
        ipAddressTextBox.AddHandler(TextInputEvent, Ip_TextInput, RoutingStrategies.Tunnel);
    }

    public static bool IsValidIp(string text) => IPAddress.TryParse(text, out _);

    private void Ip_TextInput(object sender, TextInputEventArgs e)
    {
        // Marking the event handled stops the TextBox from inserting the text, but a malformed
        // address made only of digits and dots still gets through.
        if (!_allowed.IsMatch(e.Text)) e.Handled = true;
    }

    private void Ip_TextChanged(object sender, TextChangedEventArgs e)
    {
        var tb = (TextBox)sender;
        // IPAddress.TryParse also accepts short IPv4 forms, so "10" alone already gives a green
        // border.
        tb.BorderBrush = IPAddress.TryParse(tb.Text, out _) ? Avalonia.Media.Brushes.Green : Avalonia.Media.Brushes.Red;
    }

    private void comPortComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
    }

    private void connTypeList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // With nothing selected, the null-conditional yields null and the else branch enables the
        // IP box.
        if (connTypeList.SelectedItem?.ToString() == "Serial")
        {
            comPortComboBox.IsEnabled = true;
            ipAddressTextBox.IsEnabled = false;
        }
        else
        {
            comPortComboBox.IsEnabled = false;
            ipAddressTextBox.IsEnabled = true;
        }
    }

    private async void Button_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Only the port selection is checked here, whatever connection type is chosen.
            if (comPortComboBox.SelectedValue is null)
            {
                var errorDialog = new Window
                {
                    Title = "Error",
                    Width = 300,
                    Height = 120,
                    Content = new TextBlock
                    {
                        Text = "Please select a COM port first.",
                        VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                        HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center
                    }
                };
                await errorDialog.ShowDialog(this);
                return;
            }
            // The simulator opens as a separate window while this one stays open.
            var simulator = new Simulator_Window(true, comPortComboBox.SelectedValue.ToString());
            simulator.WindowState = WindowState.Maximized;
            simulator.Show();
        }
        catch (Exception ex)
        {
            var errorDialog = new Window
            {
                Title = "Error",
                Width = 300,
                Height = 150,
                Content = new TextBlock { Text = "An error occurred: " + ex.Message, TextWrapping = Avalonia.Media.TextWrapping.Wrap }
            };
            errorDialog.ShowDialog(this);
        }
    }
}
