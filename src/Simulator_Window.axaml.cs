/*
 * A window that simulates a serial data logger and shows its inputs. The constructor builds a
 * 512-cell clickable grid, opens the port at 57600 baud and starts a timer. Every 500 ms the timer
 * writes a fixed request and then, 75 ms later, the bytes from DataMap.WriteMap. Received bytes
 * are buffered and searched for 101-byte frames with header 01 03 00 5F and footer AA CC. Each
 * frame is decoded into DataMap.ReadMap, and the UI thread then repaints the LEDs, gauges and 5
 * kHz indicators and logs every value that changed. Clicks, buttons and sliders edit
 * DataMap.WriteMap, which the next poll sends, and the port object is the lock that keeps writes,
 * reads and closing apart.
 */
using Avalonia;
using Avalonia.Controls;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using Avalonia.Threading;
using System.IO.Ports;
using System.IO;
using Avalonia.Media;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Rectangle = Avalonia.Controls.Shapes.Rectangle;


namespace Datalogger_SIM;

public partial class Simulator_Window : Window
{
    private bool[] _previousDigitalStates = new bool[512];
    /// <summary>
    /// Stored but not read anywhere else in this class.
    /// </summary>
    private bool isSerial;
        Timer timer = null;
    /// <summary>
    /// Holds received bytes across DataReceived events until a whole frame is present; it is
    /// guarded by its own lock, not the port lock.
    /// </summary>
    private List<byte> _rxBuffer = new List<byte>();
    private FrameDecoder _decoder = new FrameDecoder();
    private FullMap FullMap = new FullMap();
    private SerialPort serialPort = new SerialPort();
    private Random random = new Random();
    /// <summary>
    /// The last logged state of each digital input. It starts all false, so the first frame logs
    /// only the inputs that are ON.
    /// </summary>
    private bool[] _prevDigital = new bool[512];
    /// <summary>
    /// The last logged raw analog values, starting at 0, so any nonzero value in the first frame is
    /// logged.
    /// </summary>
    private ushort[] _prevAnalog = new ushort[8];
    /// <summary>
    /// The last logged raw 5 kHz values, compared the same way as the analog values.
    /// </summary>
    private ushort[] _prev5kHz = new ushort[8];
    public Simulator_Window(bool isSerial, string comname)
    {
    
        // Must run before CreateLedGrid, which adds its panels to digitalGrids from the XAML.
        InitializeComponent();

        this.isSerial = isSerial;
            writeDebug($"{DateTime.Now:HH:mm:ss.fff}, Simulator Started, Serial Mode: {isSerial}| COM Port: {comname}");
        CreateLedGrid();
        // If opening the port throws, the timer is never created. The window still opens with a
        // static grid, and the error appears only in the log.
        try
        {
           
            
            serialPort .PortName = comname;
            serialPort .BaudRate = 57600;
            serialPort .DataReceived += SerialPort_DataReceived;
            serialPort .Open();
            // Fires at once and then every 500 ms on a thread-pool thread, not on the UI thread.
            timer = new Timer(PollDevice, null, 0, 500);
        }
        catch (Exception e) { 
            
            Console .WriteLine(e.Message);
            writeDebug($"{DateTime.Now:HH:mm:ss.fff}, Port Error: {e.Message}");
        }
       


    }
    #region CreateLedGrid
    const int BoxCount = 512;
    /// <summary>
    /// The width and height in pixels of each LED cell.
    /// </summary>
    const int BoxSize = 20;
    /// <summary>
    /// Builds 16 panels of 32 cells, 512 in all. Each panel holds a range label as child 0 and an
    /// 8×4 UniformGrid as child 1, and UpdateLedStatus relies on that child order to find the
    /// cells. For b = 2 the label reads "65 - 96".
    /// </summary>
    private void CreateLedGrid()
    {

        for (int b = 0; b < 16; b++)
        {
            int startIndex = (b * 32) +1;
            int endIndex = (b + 1) * 32;

            var wrapper = new StackPanel
            {
                Margin = new Thickness(12),
                Background = new SolidColorBrush(Color.Parse("#2b2b2b"))
            };


            wrapper.Children.Add(new TextBlock
            {
                Text = $"{startIndex} - {endIndex}",
                Foreground = Brushes.White,
                FontWeight = FontWeight.Bold,
                FontSize = 14,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 5, 0, 5)
            });

           
            var grid = new UniformGrid
            {
                Columns = 8,
                Rows = 4
            };

            for (int i = 0; i < 32; i++)
            {
                // The Tag is 1-based, so panel 1, cell 0 gets tag 33. The click handler subtracts
                // 1 to index the maps.
                int currentGlobalIndex = (b * 32) + i +1;
                var led = new Rectangle
                {
                    Width = BoxSize,
                    Height = BoxSize,
                    Fill = Brushes.Gray,
                    Stroke = Brushes.Black,
                    StrokeThickness = 1,
                    Margin = new Thickness(1),
                    Tag = currentGlobalIndex
                };

                led.PointerPressed += LedBox_PointerPressed;

                grid.Children.Add(led);
            }

            wrapper.Children.Add(grid);
            digitalGrids.Children.Add(wrapper);
        }
    }




    #endregion


    /// <summary>
    /// Only a left click acts. It writes into WriteMap the inverse of the state last received in
    /// ReadMap, not the inverse of WriteMap's own value. The yellow fill marks the click until the
    /// next frame repaints the cell red or gray.
    /// </summary>
    private void LedBox_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (e.GetCurrentPoint(sender as Control).Properties.IsLeftButtonPressed)
        {
            if (e.Source is Rectangle clickLed && clickLed.Tag is int globalIndex)
            {
                
                System.Diagnostics.Debug.WriteLine($"Clicked LED Global Index: {globalIndex}");
                clickLed.Fill = Brushes.Yellow;
                DataMap.WriteMap.DigitalInputs[globalIndex - 1].Status = !DataMap.ReadMap.DigitalInputs[globalIndex - 1].Status;
                string message = $"{DateTime.Now:HH:mm:ss.fff},  DI[{globalIndex}] Changed to ,{DataMap.WriteMap.DigitalInputs[globalIndex - 1].Status}";
                writeDebug(message);
            }
        }
    }

    private void PollDevice(object? state)
    {

        if (!serialPort.IsOpen || serialPort == null) timer.Dispose();
        // A fixed 6-byte request that is written before each data block.
        byte[] buffer = new byte[] { 0x01, 0x03, 0x00, 0x00, 0x00, 0x5F };
        // Each write checks IsOpen under the lock that Window_Closing takes, so none reaches a
        // closed port.
        lock (serialPort)
        {
            if(!serialPort.IsOpen)return ;
            serialPort.Write(buffer, 0, buffer.Length);
        }
            System.Diagnostics.Debug.WriteLine("Request Sent");
       
       
            // The 75 ms pause between request and data block runs outside the lock, so
            // DataReceived can still read the port during it.
            Thread.Sleep(75);
            // Takes the current WriteMap contents, including every edit from clicks, toggles and
            // sliders since the last poll.
            var SendData = DataMap.WriteMap.GetSendData();
        string hexStr = BitConverter.ToString(SendData).Replace("-", "");
        lock (serialPort)
        {
            if (!serialPort.IsOpen) return;
            serialPort.Write(SendData, 0, SendData.Length);
        }
        System.Diagnostics.Debug.WriteLine($"Data Sent: {hexStr} \n Data Size {SendData.Length}");
    }

    /// <summary>
    /// Runs on the port's event thread. It reads all available bytes under the port lock, then
    /// pulls complete frames out of _rxBuffer under the buffer lock.
    /// </summary>
    private void SerialPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
    {
        int bytes;
        byte[] queue;
        // Bytes that arrive as the window closes are left unread once Window_Closing has closed
        // the port.
        lock (serialPort)
        {
            if (!serialPort.IsOpen) return;
            bytes = serialPort.BytesToRead;
            queue = new byte[bytes];
            serialPort.Read(queue, 0, bytes);
        }

        System.Diagnostics.Debug.WriteLine($"Received {bytes} bytes");

        lock (_rxBuffer)
        {
            _rxBuffer.AddRange(queue);

            // A frame is 101 bytes, from offset 0 to offset 100, so the loop only tries while at
            // least that many bytes are buffered.
            while (_rxBuffer.Count >= 101) 
            {
                int headerIndex = -1;

                for (int i = 0; i <= _rxBuffer.Count - 4; i++)
                {
                    if (_rxBuffer[i] == 0x01 &&
                        _rxBuffer[i + 1] == 0x03 &&
                        _rxBuffer[i + 2] == 0x00 &&
                        _rxBuffer[i + 3] == 0x5F)
                    {
                        headerIndex = i;
                        break;
                    }
                }

                // With no header, the bytes are kept so that a header split across reads can still
                // complete. Once more than 500 bytes pile up without one, the buffer is dropped.
                if (headerIndex == -1)
                {
                
                    if (_rxBuffer.Count > 500) _rxBuffer.Clear();
                    break;
                }

              
                // Discards bytes before the header and loops again, because the count may now be
                // under 101.
                if (headerIndex > 0)
                {
                    _rxBuffer.RemoveRange(0, headerIndex);
                    continue; 
                }

           
                if (_rxBuffer.Count < 101)
                {
                    break; 
                }

                // The footer is checked relative to a header at offset 0: bytes 99 and 100 must be
                // AA and CC.
                if (_rxBuffer[99] == 0xAA && _rxBuffer[100] == 0xCC)
                {

                    byte[] frame = _rxBuffer.GetRange(0, 101).ToArray();

                    string hexStr = BitConverter.ToString(frame).Replace("-", "");
                    System.Diagnostics.Debug.WriteLine("FRAME OK: " + hexStr);

                    // A null result leaves the previous ReadMap in place, and the UI refresh below
                    // still runs on it.
                    FullMap m = _decoder.Decode(frame);
                    if (m != null)DataMap.ReadMap = m;
                    // The refresh is queued to the UI thread and reads DataMap.ReadMap when it
                    // runs, which may already be a newer frame than this one.
                    Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        
                        UpdateLedStatus();
                        UpdateAnalogGauges();
                        Update5kHzStatus();
                    });

                    _rxBuffer.RemoveRange(0, 101);
                }
                else
                {

                    System.Diagnostics.Debug.WriteLine($"Footer Mismatch. Expected AA CC at 99/100, Got {_rxBuffer[99]:X2} {_rxBuffer[100]:X2}");

                    // Drops only one byte, so a real header further into the buffer can still be
                    // found on the next pass.
                    _rxBuffer.RemoveAt(0);
                }
            }
        }
    }

    /// <summary>
    /// Logs changes first, then sets each gauge and label whose entry is not null.
    /// </summary>
    private void UpdateAnalogGauges()
    {
        FullMap map =DataMap.ReadMap;
        if (map == null) return;

        // Log changes before updating the gauges
        DetectAnalogChanges(map);

        // AI 1 - 5 are scaled by 10, AI 6 - 8 are shown raw
        if (map.AnalogInputs[0] != null)
        {
           // A raw 235 gives 23.5 on the gauge and "23.5" in the text.
           con1.SetGaugeValue((map.AnalogInputs[0].Value / 10.0));
            con1Txt.Text = (map.AnalogInputs[0].Value / 10.0).ToString("0.0");
        }
        if (map.AnalogInputs[1] != null)
        {
            con2.SetGaugeValue(map.AnalogInputs[1].Value / 10.0);
            con2Txt.Text = (map.AnalogInputs[1].Value / 10.0).ToString("0.0");
        }
        if (map.AnalogInputs[2] != null)
        {
            con3.SetGaugeValue(map.AnalogInputs[2].Value / 10.0);
            con3Txt.Text = (map.AnalogInputs[2].Value / 10.0).ToString("0.0");
        }

        if (map.AnalogInputs[3] != null)
        {
            con4.SetGaugeValue(map.AnalogInputs[3].Value / 10.0);
            con4Txt.Text = (map.AnalogInputs[3].Value / 10.0).ToString("0.0");
        }
        if (map.AnalogInputs[4] != null)
        {
            con5.SetGaugeValue(map.AnalogInputs[4].Value / 10.0);
            con5Txt.Text = (map.AnalogInputs[4].Value / 10.0).ToString("0.0");
        }
        if (map.AnalogInputs[5] != null)
        {
            // Raw 235 is shown as 235.
            con6.SetGaugeValue(map.AnalogInputs[5].Value );
            con6Txt.Text = map.AnalogInputs[5].Value .ToString();
        }
        if (map.AnalogInputs[6] != null)
        {
            con7.SetGaugeValue(map.AnalogInputs[6].Value);
            con7Txt.Text = map.AnalogInputs[6].Value.ToString();
        }
        if (map.AnalogInputs[7] != null)
        {
            con8.SetGaugeValue(map.AnalogInputs[7].Value);
            con8Txt.Text = map.AnalogInputs[7].Value.ToString();
        }
    }
    /// <summary>
    /// Indexes _prevDigital, which has 512 entries, so a map with more digital inputs would overrun
    /// it.
    /// </summary>
    private void DetectDigitalChanges(FullMap map)
    {
        for (int i = 0; i < map.DigitalInputs.Length; i++)
        {
            bool current = map.DigitalInputs[i].Status; 

            if (_prevDigital[i] != current)
            {
                // The input number is 1-based: index 0 is logged as "DI 1".
                string msg = $"{DateTime.Now:HH:mm:ss.fff},  DI {i + 1} , {(current ? "ON" : "OFF")}";
                Debug.WriteLine(msg);
                _prevDigital[i] = current;
                writeDebug(msg);
            }
        }
    }


    /// <summary>
    /// Appends one line to a file per day, named by the date, in a SimulatorLogs folder under
    /// Documents that is created when needed. Any failure goes to debug output only, so logging
    /// never throws to the caller.
    /// </summary>
    private void WriteLogFile(string message)
    {
        try
        {
            string logDirectory = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                "SimulatorLogs");

            if (!Directory.Exists(logDirectory))
                Directory.CreateDirectory(logDirectory);

            string filename = $"SIMULATOR_{DateTime.Now:dd_MM_yyyy}.csv";
            string fullPath = Path.Combine(logDirectory, filename);
            File.AppendAllText(fullPath, message + Environment.NewLine);
        }
        catch (Exception ex)
        {
            Debug.WriteLine("Log file error: " + ex.Message);
        }
    }
    /// <summary>
    /// Can be called from the timer, port or UI threads. The file append and text-box update run
    /// later on the UI thread.
    /// </summary>
    private void writeDebug(string message)
    {
        Dispatcher.UIThread.Post(() =>
        {
            WriteLogFile(message);
            debugs.Text += message + Environment.NewLine;
            logScroll.ScrollToEnd();
        });
    }
    /// <summary>
    /// Logs each 5 kHz input whose raw value changed, showing ON for any value above 0 along with
    /// the raw number.
    /// </summary>
    private void Detect5kHzChanges(FullMap map)
    {
        for (int i = 0; i < map.FiveKHZinputs.Length; i++)
        {
            ushort current = map.FiveKHZinputs[i].Value;

            if (_prev5kHz[i] != current)
            {
                // Values > 0 represent an active input
                bool active = current > 0;
                string msg = $"{DateTime.Now:HH:mm:ss.fff},  5kHz {i + 1} , {(active ? "ON" : "OFF")}  ({current})";
                Debug.WriteLine(msg);
                writeDebug(msg);
                _prev5kHz[i] = current;
            }
        }
    }
    /// <summary>
    /// The indicator array has 8 entries, so at most eight 5 kHz inputs can be shown.
    /// </summary>
    private void Update5kHzStatus()
    {
        FullMap map = DataMap.ReadMap;
        if (map == null) return;

        Detect5kHzChanges(map);

        // Map the XAML Rectangles to the FiveKHZinputs array
        Rectangle[] indicators = { hz1, hz2, hz3, hz4, hz5, hz6, hz7, hz8 };

        for (int i = 0; i < map.FiveKHZinputs.Length; i++)
        {
            if (map.FiveKHZinputs[i] == null) continue;

            bool isActive = map.FiveKHZinputs[i].Value > 0;
            indicators[i].Fill = isActive ? Brushes.LimeGreen : Brushes.Gray;
        }
    }
    /// <summary>
    /// Uses the same scaling as the gauges: a raw 235 on AI 1–5 is logged as 23.5, while AI 6–8 log
    /// the raw value.
    /// </summary>
    private void DetectAnalogChanges(FullMap map)
    {
        for (int i = 0; i < map.AnalogInputs.Length; i++)
        {
            ushort current = map.AnalogInputs[i].Value;

            if (_prevAnalog[i] != current)
            {
                if (i  <= 4)
                {
               
                    string msg = $"{DateTime.Now:HH:mm:ss.fff},  AI {i + 1} , {current /10.00}";
                    Debug.WriteLine(msg);
                    writeDebug(msg);
                    _prevAnalog[i] = current;
                }
                else
                {
                    string msg = $"{DateTime.Now:HH:mm:ss.fff},  AI {i + 1} , {current }";
                    Debug.WriteLine(msg);
                    writeDebug(msg);
                    _prevAnalog[i] = current;
                }
            }
        }
    }
    /// <summary>
    /// Walks the panels in the order CreateLedGrid built them and skips any child that lacks a
    /// UniformGrid at position 1. Red means active; this also clears the yellow left by a click.
    /// </summary>
    private void UpdateLedStatus()
    {
        FullMap map = DataMap.ReadMap;
        if (map == null || map.DigitalInputs == null) return;

        int panelIndex = 0;
        DetectDigitalChanges(map);
        foreach (var child in digitalGrids.Children)
        {
            if (child is StackPanel panel && panel.Children.Count > 1 && panel.Children[1] is UniformGrid grid)
            {
                int ledIndex = 0;
                foreach (var element in grid.Children)
                {
                    if (element is Rectangle led)
                    {
                        // A 0-based index, unlike the 1-based Tag: panel 1, cell 0 gives 32, which
                        // is DI 33.
                        int globalIndex = (panelIndex * 32) + ledIndex;

                        if (globalIndex < map.DigitalInputs.Length)
                        {
                            var data = map.DigitalInputs[globalIndex];
                            bool isActive = data != null && data.Status == true;
                            led.Fill = isActive ? Brushes.Red : Brushes.Gray;
                        }
                    }
                    ledIndex++;
                }
            }
            panelIndex++;
        }
    }


    private void Window_Closing(object? sender, WindowClosingEventArgs e)
    {
        // Closing under the lock waits for any write or read in progress, so those paths see
        // IsOpen false afterwards.
        lock (serialPort) serialPort.Close();
        serialPort.Dispose();
    }

    private void SaveToCSV_Click(object sender, RoutedEventArgs e)
    {
      
    }

    private void ClearLog_Click(object sender, RoutedEventArgs e)
    {
        // Clears only the on-screen log; the CSV file is left as it is.
        debugs.Text = "";
    }

    /// <summary>
    /// Switches the chosen WriteMap 5 kHz input between 0 and 1, and any other nonzero value
    /// becomes 0. The change reaches the device on the next poll, and it is written only to debug
    /// output, not to the log.
    /// </summary>
    private void FiveKhzToggle_Click(object sender, RoutedEventArgs e)
    {
        // Extract the physical input index from the Tag
        if ((sender as Button)?.Tag is string tag && int.TryParse(tag, out int inputIndex))
        {
            // Target the raw array directly based on the tag integer
            // If Tag was "0", it modifies FiveKHZinputs[0]
            FiveKHZdata targetInput = DataMap.WriteMap.FiveKHZinputs[inputIndex];

            if (targetInput.Value == 0)
                targetInput.Value = 1;
            else
                targetInput.Value = 0;

            Debug.WriteLine($"5kHz {inputIndex + 1} manually set to {targetInput.Value}");
        }
    }

    /// <summary>
    /// Copies the slider value into WriteMap and mirrors it in the matching text with the same
    /// scaling as the gauges.
    /// </summary>
    private void AnalogSlider_ValueChanged(object? sender, RangeBaseValueChangedEventArgs e)
    {
        // Identify which sensor was moved (0 through 7)
        if ((sender as Slider)?.Tag is string tag && int.TryParse(tag, out int sensorIndex))
        {
            // Cast the slider value to ushort for the WriteMap
            ushort rawValue = (ushort)((Slider)sender).Value;

            // Update the static WriteMap AnalogInputs array
            DataMap.WriteMap.AnalogInputs[sensorIndex].Value = rawValue;

            // Update corresponding UI Text for visual feedback during simulation
            var indicators = new[] { ai1Val, ai2Val, ai3Val, ai4Val, ai5Val, ai6Val, ai7Val, ai8Val };

            // Inputs 0-4 are scaled (/10), inputs 5-7 are raw
            double dispValue;
            // For example, a raw 235 is shown as "23.5" for inputs 0–4 and as "235" otherwise.
            if (sensorIndex <= 4)
            {
                dispValue = rawValue / 10.0;
                indicators[sensorIndex].Text = dispValue.ToString("0.0");
            }
            else
            {
                dispValue = rawValue;
                indicators[sensorIndex].Text = rawValue.ToString();

            }


            // Logs both the raw value sent to the device and the value shown on screen.
            string msg = $"{DateTime.Now:HH:mm:ss.fff},  AI {sensorIndex + 1} , RAW:{rawValue}  DISP:{dispValue}";
            writeDebug(msg);




        }
    }
}
