/*
 * Runs a WPF configurator for a position sensor reached over a Bluetooth serial port: it opens the
 * port named in the saved settings, reads every parameter address, shows and edits the values, and
 * writes them back. Incoming bytes arrive on the serial port's own thread in
 * Bluetooth_DataReceived, which cuts them into frames, decodes the 32-bit big-endian value and
 * posts it through the Dispatcher to OnDataReceived, where sensorParameter and the controls are
 * updated on the UI thread. Outgoing requests are short byte frames built by SendData or
 * saveSettings_Click, and writes to the port are made only while the demo flag Skip is false. The
 * sensor's LINKED reply leads through OnProgModeReached to readAllSensorData; settings can also be
 * saved to and loaded from XML, printed as reports, and plotted on a 500-point chart fed by a 20
 * ms polling timer.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.IO.Ports;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Xml;
using System.Xml.Serialization;
using System.IO;
using Microsoft.Win32;
using GBS_SSI_BT_Configurator.Properties;
using Microsoft.Research.DynamicDataDisplay;
using Microsoft.Research.DynamicDataDisplay.DataSources;
using System.Collections.Generic;


using Control = System.Windows.Controls.Control;
using RadioButton = System.Windows.Controls.RadioButton;

namespace GBS_SSI_BT_Configurator
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>

    public partial class MainWindow : Window
    {
        #region Global Variables

        /// <summary>
        /// Shown in the window's version text when it loads and on the version line of the printed
        /// report.
        /// </summary>
        public string Version = "1.1.0"; // --> konstant

        // High Voltage
        public const double LSB = 0.80566; //3000/2^12;

        public const int MAXCOUNT = 100;

        //Varibles for Readout from uC-Temperature Sensor
        public uint Vref25; // Reference Voltage at 25°C (Adress: 0x1FFF 7A2A)
        /// <summary>
        /// Vref25 and SLOPE are filled by the replies to addresses 0x29 and 0x2A and feed the
        /// temperature formula of the 0x7E reply. Until both have arrived they are zero, and the
        /// double division there gives an infinite or NaN result rather than an exception.
        /// </summary>
        public uint SLOPE; // Calculation variable (±1°C) 
        /// <summary>
        /// Temperature in °C that the formula adds as its offset at the Vref25 point.
        /// </summary>
        public int V25_REF_TEMP = 25;
        /// <summary>
        /// Raw counts of the last 0x7E reply, written on the serial thread and shown beside the
        /// converted temperature on the UI thread.
        /// </summary>
        public uint TempCounts; // Measured ADC-Counts 
        public uint VCCCounts; // Measured ADC-Counts 

        //Calculation
        public int ilength;
        /// <summary>
        /// CTAsync and CTSync hold cycle times in µs as rounded by calculateCT; the Prog values are
        /// four times those, the form stored in sensorParameter.cycletime when a settings file is
        /// opened.
        /// </summary>
        public int CTAsync, CTSync, CTAsyncProg, CTSyncProg;
        /// <summary>
        /// Unrounded cycle times from calculateCT. Because they are fields, ctasync keeps its last
        /// value when the length falls into none of the ranges there.
        /// </summary>
        public double ctasync, ctsync;

        /// <summary>
        /// Stopped when the sensor answers LINKED and when demo mode is chosen.
        /// </summary>
        DispatcherTimer dispatcherTimer = new DispatcherTimer();
        // DispatcherTimer to update position while continuous read
        DispatcherTimer ContinuouslyTimer = new DispatcherTimer();

        //Counter
        public int dataReceived = 0;

        //Serial Port
        private SerialPort BluetoothPort = new SerialPort();
        /// <summary>
        /// The port name chosen in cmb_port is kept here and saved by SavePortSettings; the
        /// constructor reloads it and openCOMPort opens the port it names.
        /// </summary>
        private Settings BluetoothSettings = Settings.Default;

        //Protocoles
        private PARAM_STRUCT sensorParameter;
        /// <summary>
        /// Holds the eight values written to or read from a settings XML file, while
        /// sensorParameter holds the full set read from the sensor and is what the rest of the code
        /// works from.
        /// </summary>
        private USERSETTINGS_STRUCT UserSettings;

        //For Chart
        private EnumerableDataSource<double> animatedDataSource;
        /// <summary>
        /// X coordinates 0 to 499 and the matching positions. animatedY is a sliding window:
        /// OnDataReceived drops index 0, shifts the rest left and writes the newest position into
        /// the last slot.
        /// </summary>
        public double[] animatedX = new double[500];
        public double[] animatedY = new double[500];
        /// <summary>
        /// Chart title block; its text shows the newest position with two decimals.
        /// </summary>
        Header chartHeader = new Header();
        TextBlock headerContents = new TextBlock();

        //For Datagrid Sensor Info
        SensorDatas sensors;

        //Loading
        BackgroundWorker bw = new BackgroundWorker();

        //absolute counter variable
        public int disp_counter = 0;
        public bool isSend = false;

        //Skip Mesasges
        bool Skip = false;

        #endregion Global Variables

        #region Delegates and Events

        /// <summary>
        /// Signature of OnByteReceived, used to post the ACK and NAK notices to the UI thread.
        /// </summary>
        public delegate void ByteReceived(string code);

        public event DataReceived dataReceivedEvent;
        /// <summary>
        /// Signature of OnDataReceived: the decoded value as text, plus the address byte that tells
        /// how to interpret it.
        /// </summary>
        public delegate void DataReceived(string code, byte cmd);

        /// <summary>
        /// Signature of OnProgModeReached, posted when the LINKED reply arrives.
        /// </summary>
        public delegate void ProgModeReached();

        /// <summary>
        /// Matches DependencyObject.SetValue, so a progress bar's SetValue can be called through
        /// Dispatcher.Invoke with a chosen priority.
        /// </summary>
        private delegate void UpdateProgressBarDelegate(DependencyProperty dp, object value);

        #endregion Delegates & Events

        #region Local Functions

        private void initChart()
        {
            chartHeader.FontSize = 20;
            // Initial title text, replaced by the first position that arrives while the chart tab
            // is shown.
            headerContents.Text = "Position = 0.00";
            headerContents.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            chartHeader.Content = headerContents;
            plotter.Children.Add(chartHeader);

            // X runs 0 to 499 as sample indexes. Every Y starts at the current label value, so the
            // trace begins as a flat line.
            for (int x = 0; x < animatedX.Length; x++)
            {
                animatedX[x] = x;
                animatedY[x] = Convert.ToDouble(lbl_Position.Content);
            }

            EnumerableDataSource<double> xSrc = new EnumerableDataSource<double>(animatedX);
            xSrc.SetXMapping(x => x);
            animatedDataSource = new EnumerableDataSource<double>(animatedY);
            animatedDataSource.SetYMapping(y => y);

            IPointDataSource[] components = new IPointDataSource[2];
            components[0] = xSrc;
            components[1] = animatedDataSource;

            // Black line one pixel wide; the blank description leaves the legend entry empty, and
            // the legend is hidden below as well.
            plotter.AddLineGraph(new CompositeDataSource(components), new Pen(Brushes.Black, 1), new PenDescription(" "));

            plotter.FitToView();
            plotter.Legend.Visibility = Visibility.Hidden;
        }

        #region Data Received

        /// <summary>
        /// Runs on the UI thread, posted by Bluetooth_DataReceived with the value already turned
        /// into a decimal string and the address byte as cmd. Address 0x3F is the live position.
        /// Every other address is first logged in richTextBox1 and then stored in its
        /// sensorParameter field, and many also update a control or add a row to the sensors grid.
        /// Addresses with no case here, such as the 0x46, 0x53 and 0x7A replies, are only logged.
        /// </summary>
        private void OnDataReceived(string code, byte cmd)
        {
            if (0x3f == cmd)
            {
                try
                {
                    // A raw value equal to the configured error value is shown unscaled, so the
                    // error marker stays recognisable. Any other value is multiplied by the
                    // resolution: 1234 × 5 gives 6170.
                    if (Convert.ToInt32(code) == sensorParameter.ssi.errordata)
                    {
                        lbl_Position.Content = sensorParameter.ssi.errordata.ToString();
                    }
                    else
                    {
                        lbl_Position.Content = Convert.ToString(Convert.ToInt32(code) * sensorParameter.ssi.resolution);
                    }

                    // The chart scrolls only while its tab (index 2) is shown. Positions that
                    // arrive on other tabs update the label only.
                    if (tbc_Window.SelectedIndex == 2)
                    {
                        // Shifts the 499 newer samples down one slot and drops the oldest, so the
                        // array keeps 500 samples in time order.
                        Array.Copy(animatedY, 1, animatedY, 0, animatedY.Length - 1);
                        animatedY[animatedY.Length - 1] = Convert.ToDouble(lbl_Position.Content);
                        // Tells the plotter that the Y data changed in place, so the line is
                        // redrawn.
                        animatedDataSource.RaiseDataChanged();

                        // The N2 format also adds group separators for the current culture, so
                        // 6170 can appear as Position = 6,170.00.
                        headerContents.Text = string.Format("Position = {0:N2}", animatedY[animatedY.Length - 1]);
                    }
                }
                catch(System.InvalidOperationException _ex)
                {
                }
            }
            else
            {
                richTextBox1.AppendText(code + "\r");
                richTextBox1.ScrollToEnd();

                switch (cmd)
                {
                    case 0x00: // Firmware
                        sensorParameter.firmware = Convert.ToInt32(code);
                        // Rows are appended as each reply arrives. readAllSensorData clears the
                        // grid before it sends its requests, so a full read rebuilds the grid in
                        // address order.
                        sensors.Add(new SensorData("FIRMWARE:", sensorParameter.firmware.ToString()));
                        break;

                    case 0x01: // S/N
                        sensorParameter.serialnumber = Convert.ToInt32(code);
                        sensors.Add(new SensorData("SERIALNUMBER:", sensorParameter.serialnumber.ToString()));
                        break;

                    case 0x02: // Gradient
                        sensorParameter.gradient = Convert.ToInt32(code);
                        // Stored in hundredths: 2830 is shown as 28.3 m/s.
                        double _gradient = sensorParameter.gradient / 100.0;
                        sensors.Add(new SensorData("GRADIENT:", (_gradient.ToString() + " m/s")));
                        break;

                    case 0x03: // ChargePumb Stages
                        sensorParameter.chargepump = Convert.ToInt32(code);
                        // Stage codes 0, 2 and 3 select 1, 2 and 4 stages. Any other code leaves
                        // the radio buttons as they were.
                        switch (sensorParameter.chargepump)
                        {
                            case 0:
                                rdbtn_1Stages.IsChecked = true;
                                break;

                            case 2:
                                rdbtn_2Stages.IsChecked = true;
                                break;

                            case 3:
                                rdbtn_4Stages.IsChecked = true;
                                break;

                            default:
                                break;
                        }
                        break;

                    case 0x04: // CycleTime
                        sensorParameter.cycletime = Convert.ToInt32(code);
                        // Stored as four times the µs figure, matching calculateCT's Prog values.
                        // Integer division drops any remainder, so 2003 shows as 500 µs.
                        int _cycletime = sensorParameter.cycletime / 4;
                        sensors.Add(new SensorData("CYCLETIME:", (_cycletime.ToString() + " µs")));
                        break;

                    case 0x05: // Length
                        sensorParameter.length = Convert.ToInt32(code);
                        sensors.Add(new SensorData("LENGTH:", (sensorParameter.length.ToString() + " mm")));
                        break;

                    // Addresses 0x06 to 0x09 are only stored in sensorParameter; nothing on screen
                    // changes.
                    case 0x06: // Invers Length
                        sensorParameter.length_inverse = Convert.ToInt32(code);
                        break;

                    case 0x07: // StartWidth
                        sensorParameter.startwidth = Convert.ToInt32(code);
                        break;

                    case 0x08: // BlankWidth
                        sensorParameter.blankwidth = Convert.ToInt32(code);
                        break;

                    case 0x09: // TrimInterval
                        sensorParameter.triminterval = Convert.ToInt32(code);
                        break;

                    case 0x0A: // Threshold
                        sensorParameter.thresholdmulti = Convert.ToInt32(code);
                        // This box is also refreshed when btn_readADC_Click reads address 0x0A.
                        txb_ThresholdMultiplier.Text = sensorParameter.thresholdmulti.ToString();
                        break;

                    case 0x0B: // Modelnumber1
                        // The parser sends five characters: the four name bytes plus the frame's
                        // closing CR. Remove(4) therefore keeps only the name characters. An unset
                        // part arrives as four NUL characters and is stored as a single space.
                        sensorParameter.modelnumber1_4 = code.Remove(4);
                        if (sensorParameter.modelnumber1_4 == "\0\0\0\0")
                            sensorParameter.modelnumber1_4 = " ";
                        break;

                    case 0x0C: // Modelnumber2
                        sensorParameter.modelnumber5_8 = code.Remove(4);
                        if (sensorParameter.modelnumber5_8 == "\0\0\0\0")
                            sensorParameter.modelnumber5_8 = " ";
                        break;

                    case 0x0D: // Modelnumber3
                        sensorParameter.modelnumber9_12 = code.Remove(4);
                        if (sensorParameter.modelnumber9_12 == "\0\0\0\0")
                            sensorParameter.modelnumber9_12 = " ";
                        break;

                    case 0x0E: // Modelnumber4
                        sensorParameter.modelnumber13_16 = code.Remove(4);
                        if (sensorParameter.modelnumber13_16 == "\0\0\0\0")
                            sensorParameter.modelnumber13_16 = " ";
                        break;

                    case 0x0F: // Modelnumber5
                        // The last part keeps three characters, so the full model string is at
                        // most 4+4+4+4+3 = 19 characters. It is put together only here, so the
                        // label changes once this fifth part has arrived. readAllSensorData asks
                        // for 0x0B to 0x0F in order, so the other four parts are stored by then.
                        sensorParameter.modelnumber17_20 = code.Substring(0, 3);
                        if (sensorParameter.modelnumber17_20 == "\0\0\0")
                            sensorParameter.modelnumber17_20 = " ";
                        string _modelnumber = sensorParameter.modelnumber1_4 + sensorParameter.modelnumber5_8 + sensorParameter.modelnumber9_12 + sensorParameter.modelnumber13_16 + sensorParameter.modelnumber17_20;

                        lbl_Model.Content = _modelnumber;
                        break;

                    //SSI-GBS
                    case 0x10: // ScaleFactor
                        // Stored only; the printed report shows it.
                        sensorParameter.ssi.scalefactor = Convert.ToInt32(code);
                        break;

                    case 0x11: // SSIScaleOffset
                        // Stored only. The value arrives already divided by 1000 in
                        // Bluetooth_DataReceived.
                        sensorParameter.ssi.offset = Convert.ToInt32(code);
                        break;

                    case 0x12: // SSIResolution
                        sensorParameter.ssi.resolution = Convert.ToInt32(code);

                        // Resolutions 5, 10, 20, 50 and 100 µm map to combo indexes 0 to 4. 1 µm
                        // selects the hidden last entry and shows it, as MenuItem_Open_Click does.
                        switch (sensorParameter.ssi.resolution)
                        {
                            case 5:
                                cmb_Resolution.SelectedIndex = 0;
                                break;

                            case 10:
                                cmb_Resolution.SelectedIndex = 1;
                                break;

                            case 50:
                                cmb_Resolution.SelectedIndex = 3;
                                break;

                            case 100:
                                cmb_Resolution.SelectedIndex = 4;
                                break;

                            case 20:
                                cmb_Resolution.SelectedIndex = 2;
                                break;

                            case 1:
                                cmb_Resolution.SelectedIndex = 5;
                                cmbi_1u.Visibility = Visibility.Visible;
                                break;

                            default:
                                break;
                        }
                        break;

                    case 0x13: // ErrorCounter
                        sensorParameter.ssi.errorcounter = Convert.ToInt32(code);
                        txb_ErrorCounter.Text = sensorParameter.ssi.errorcounter.ToString();
                        break;

                    case 0x14: // ErrorValue
                        sensorParameter.ssi.errordata = Convert.ToInt32(code);
                        // Besides being shown here, this is the value that the position display
                        // compares raw readings against.
                        txb_ErrorValue.Text = sensorParameter.ssi.errordata.ToString();
                        break;

                    case 0x15: // Format Coding
                        sensorParameter.ssi.dataformat.coding = Convert.ToInt32(code);
                        // Any code other than GRAY selects binary.
                        if (sensorParameter.ssi.dataformat.coding == (int)SSIDataFormat.GRAY)
                        {
                            rdbtn_Gray.IsChecked = true;
                        }
                        else
                        {
                            rdbtn_Binary.IsChecked = true;
                        }
                        break;

                    case 0x16: // Format Alarmbit
                        sensorParameter.ssi.dataformat.alarm = Convert.ToInt32(code);
                        break;

                    case 0x17: // Bitlength
                        sensorParameter.ssi.dataformat.nbit = Convert.ToInt32(code);
                        // Only 24 and 25 bits are offered. Any other value leaves the combo
                        // unchanged and shows a warning box.
                        switch (sensorParameter.ssi.dataformat.nbit)
                        {
                            case 24:
                                cmb_DataLength.SelectedIndex = 0;
                                break;

                            case 25:
                                cmb_DataLength.SelectedIndex = 1;
                                break;

                            default:
                                MessageBox.Show("Wrong data length!", "Warning",
                                    MessageBoxButton.OK, MessageBoxImage.Asterisk);
                                break;
                        }
                        break;

                    case 0x18: // SSI Filter
                        sensorParameter.ssi.dataformat.filter = Convert.ToInt32(code);
                        // Filter codes 1, 2, 4 and 8 map to combo indexes 0 to 3. Code 3 and
                        // unknown codes leave the combo unchanged.
                        switch (sensorParameter.ssi.dataformat.filter)
                        {
                            case 3:
                                break;

                            case 1:
                                cmb_Filter.SelectedIndex = 0;
                                break;

                            case 2:
                                cmb_Filter.SelectedIndex = 1;
                                break;

                            case 4:
                                cmb_Filter.SelectedIndex = 2;
                                break;

                            case 8:
                                cmb_Filter.SelectedIndex = 3;
                                break;

                            default:
                                break;
                        }
                        break;

                    case 0x19: // Error Bit
                        sensorParameter.ssi.measmode.error = Convert.ToInt32(code);
                        break;

                    case 0x1A: // Alarm Bit
                        sensorParameter.ssi.measmode.alarm = Convert.ToInt32(code);
                        break;

                    case 0x1B: // SSI Mode
                        sensorParameter.ssi.measmode.mode = Convert.ToInt32(code);
                        // Both radio buttons are set explicitly, so the pair shows exactly one
                        // state. Any mode other than SYNCHRON counts as asynchronous.
                        if (sensorParameter.ssi.measmode.mode == (int)MeasuringMode.SYNCHRON)
                        {
                            rdbtn_Synchron.IsChecked = true;
                            rdbtn_Asynchron.IsChecked = false;
                        }
                        else
                        {
                            rdbtn_Synchron.IsChecked = false;
                            rdbtn_Asynchron.IsChecked = true;
                        }
                        break;

                    case 0x1C: // No. of Magnets
                        sensorParameter.ssi.measmode.nmagnet = Convert.ToInt32(code);
                        break;

                    case 0x1D: // SSI Unit Direction
                        sensorParameter.ssi.measmode.direction = Convert.ToInt32(code);
                        // Any value other than Reverse is shown as forward.
                        if (sensorParameter.ssi.measmode.direction == (int)MeasuringDirection.Reverse)
                        {
                            rdbtn_Reverse.IsChecked = true;
                            rdbtn_Forward.IsChecked = false;
                        }
                        else
                        {
                            rdbtn_Reverse.IsChecked = false;
                            rdbtn_Forward.IsChecked = true;
                        }
                        break;

                    // The alarm limits and update time at 0x1E to 0x22 are stored and copied into
                    // their boxes, but saveSettings_Click writes none of them back.
                    case 0x1E: // Alarm Voltage low
                        sensorParameter.alarm.voltagelow = Convert.ToInt32(code);
                        txb_LowVoltage.Text = sensorParameter.alarm.voltagelow.ToString();
                        break;

                    case 0x1F: // Alarm Voltage high
                        sensorParameter.alarm.voltagehigh = Convert.ToInt32(code);
                        txb_HighVoltage.Text = sensorParameter.alarm.voltagehigh.ToString();
                        break;

                    case 0x20: // Alarm Threshold low
                        sensorParameter.alarm.thresholdlow = Convert.ToInt32(code);
                        txb_LowThresholdLevel.Text = sensorParameter.alarm.thresholdlow.ToString();
                        break;

                    case 0x21: // Alarm Threshold high
                        sensorParameter.alarm.thresholdhigh = Convert.ToInt32(code);
                        txb_HighThresholdLevel.Text = sensorParameter.alarm.thresholdhigh.ToString();
                        break;

                    case 0x22: // Update Time
                        sensorParameter.alarm.updateinterval = Convert.ToInt32(code);
                        txb_UpdateTime.Text = sensorParameter.alarm.updateinterval.ToString();
                        break;

                    case 0x23: // Autodetection Active
                        sensorParameter.hw.AutoDetection = Convert.ToInt32(code);
                        // Any value other than ON shows autodetection as off.
                        if (sensorParameter.hw.AutoDetection == (int)Autodetection.ON)
                        {
                            rdbtn_AutoDetectON.IsChecked = true;
                            rdbtn_AutoDetectOFF.IsChecked = false;
                        }
                        else
                        {
                            rdbtn_AutoDetectON.IsChecked = false;
                            rdbtn_AutoDetectOFF.IsChecked = true;
                        }
                        break;

                    case 0x24: // Gain
                        sensorParameter.hw.BalluffBit = Convert.ToInt32(code);
                        // Address 0x24 is stored as the gain: High checks the high-gain button,
                        // and any other value checks the low one.
                        if (sensorParameter.hw.BalluffBit == (int)Gain.High)
                        {
                            rdbtn_HighGain.IsChecked = true;
                            rdbtn_LowGain.IsChecked = false;
                        }
                        else
                        {
                            rdbtn_HighGain.IsChecked = false;
                            rdbtn_LowGain.IsChecked = true;
                        }
                        break;

                    case 0x25: // OBMENO Minimum Peak
                        // Both minimum peaks are stored only and appear in the printed report.
                        sensorParameter.hw.MTSminPeak = Convert.ToInt32(code);
                        break;

                    case 0x26: // Balluff Minimum Peak
                        sensorParameter.hw.BalluffminPeak = Convert.ToInt32(code);
                        break;

                    case 0x27: // BT Status (On/Off)
                        sensorParameter.bt.Mode = Convert.ToInt32(code);
                        // Only the button that matches the sensor's state stays enabled, so the
                        // user cannot switch Bluetooth with these radio buttons;
                        // saveSettings_Click still sends whichever one is checked. The state also
                        // becomes a row in the sensors grid.
                        if (sensorParameter.bt.Mode == (int)BTMode.Enable)
                        {
                            rdbtn_BTEnable.IsChecked = true;
                            rdbtn_BTEnable.IsEnabled = true;
                            rdbtn_BTDisable.IsChecked = false;
                            rdbtn_BTDisable.IsEnabled = false;
                            sensors.Add(new SensorData("Bluetooth®:", rdbtn_BTEnable.Content.ToString()));
                        }
                        else
                        {
                            rdbtn_BTEnable.IsChecked = false;
                            rdbtn_BTEnable.IsEnabled = false;
                            rdbtn_BTDisable.IsChecked = true;
                            rdbtn_BTDisable.IsEnabled = true;
                            sensors.Add(new SensorData("Bluetooth®:", rdbtn_BTDisable.Content.ToString()));
                        }
                        break;

                    case 0x28: // BT Password
                        // Stored only, though the expert report lists it along with every other
                        // field.
                        sensorParameter.bt.Password = Convert.ToInt32(code);
                        break;

                    case 0x29: // V25 Ref Volatge Value
                        sensorParameter.temperature.V25 = Convert.ToInt32(code);
                        // Also copied into Vref25 for the temperature formula in
                        // Bluetooth_DataReceived.
                        Vref25 = (uint)sensorParameter.temperature.V25;
                        lbl_VrefTemp.Content = sensorParameter.temperature.V25.ToString();
                        break;

                    case 0x2A: // Temperature Sensor AVG_Slope
                        sensorParameter.temperature.AVG_Slope = Convert.ToInt32(code);
                        // Copied into SLOPE, the divisor in the same formula.
                        SLOPE = (uint)sensorParameter.temperature.AVG_Slope;
                        break;

                    // Addresses 0x2B to 0x2F are stored only; the two Bluetooth address halves
                    // appear on the printed report.
                    case 0x2B: // BT Max Speed
                        sensorParameter.temperature.BT_Max = Convert.ToInt32(code);
                        break;

                    case 0x2C: // BT Address high
                        sensorParameter.bt_adress.Address_h = Convert.ToInt32(code);
                        break;

                    case 0x2D: // BT Address low
                        sensorParameter.bt_adress.Address_l = Convert.ToInt32(code);
                        break;

                    case 0x2E: // AD Max
                        sensorParameter.ad_stuct.AD_Max = Convert.ToInt32(code);
                        break;

                    case 0x2F: // AD Slope
                        sensorParameter.ad_stuct.AD_Slope = Convert.ToInt32(code);
                        break;

                    // The ADC replies arrive already converted to volts or °C by
                    // Bluetooth_DataReceived, so the text only gains its unit.
                    case 0x7D:  //ThresholdHigh Sensor
                        lbl_ThresholdPeak.Content = code + " V";
                        break;

                    case 0x5B:  //VCC Sensor
                        lbl_InputVoltage.Content = code + " V";
                        break;

                    case 0x7B:  //ThresholdPWM Sensor
                        lbl_ThresholdPWM.Content = code + " V";
                        break;

                    case 0x7E:  //µC Temperatur
                        lbl_µCTemperature.Content = code + " °C";
                        // Shows the counts that the serial thread stored in TempCounts next to the
                        // converted temperature.
                        lbl_µCTempCounts.Content = TempCounts.ToString();
                        break;

                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// Rebuilds the sensors grid from the stored sensorParameter instead of waiting for
        /// replies: five fixed rows plus the Bluetooth state, using the same conversions as
        /// OnDataReceived (gradient ÷ 100, cycle time ÷ 4). It sends nothing, so after a file load
        /// it shows the cycle time derived from the loaded mode.
        /// </summary>
        private void updateGUI()
        {
            sensors.Clear();
            //Sensor Informationen
            sensors.Add(new SensorData("FIRMWARE:", sensorParameter.firmware.ToString()));
            sensors.Add(new SensorData("SERIALNUMBER:", sensorParameter.serialnumber.ToString()));
            double _gradient = sensorParameter.gradient / 100.0;
            sensors.Add(new SensorData("GRADIENT:", (_gradient.ToString() + " m/s")));
            int _cycletime = sensorParameter.cycletime / 4;
            sensors.Add(new SensorData("CYCLETIME:", (_cycletime.ToString() + " µs")));
            sensors.Add(new SensorData("LENGTH:", (sensorParameter.length.ToString() + " mm")));

            if (sensorParameter.bt.Mode == (int)BTMode.Enable)
            {
                sensors.Add(new SensorData("Bluetooth®:", rdbtn_BTEnable.Content.ToString()));
            }
            else
            {
                sensors.Add(new SensorData("Bluetooth®:", rdbtn_BTDisable.Content.ToString()));
            }
        }

        /// <summary>
        /// Logs the ACK and NAK notices posted by Bluetooth_DataReceived.
        /// </summary>
        private void OnByteReceived(string code)
        {
            richTextBox1.AppendText(code + "\r");
        }

        /// <summary>
        /// Runs on the SerialPort's event thread, so it never touches controls directly; each
        /// result is posted with Dispatcher.BeginInvoke and handled in order on the UI thread. Each
        /// call reads one frame and blocks on ReadByte until the frame is complete. A data frame is
        /// seven bytes: byte 1 is the address, bytes 2 to 5 hold a big-endian 32-bit value, and
        /// byte 6 is a CR (13). A frame that starts with 0x06 and has a CR as its third byte is an
        /// ACK and ends early.
        /// </summary>
        private void Bluetooth_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            string _str = "";

            // A closed port returns at once, since ReadByte would otherwise throw.
            if (BluetoothPort.IsOpen == false)
                return;

            int buffer;
            int cont = 0;
            // Eight slots, although the shifting below keeps cont at seven or less.
            byte[] _tmp = new byte[8];

            do
            {
                // ReadByte blocks this event thread until the next byte arrives, so a partly
                // received frame waits here for the rest.
                buffer = BluetoothPort.ReadByte();
                _tmp[cont] = (byte)buffer;
                cont = cont + 1;
                // Only an ACK ends after three bytes. Every other frame, NAK included, is read
                // until it is seven bytes long and ends in CR.
                if ((cont == 3) && (buffer == 13) && (_tmp[0] == 0x06))
                {
                    break;
                }
                // A frame out of step has no CR at position 7. Its oldest byte is dropped, so the
                // frame falls back into step on a later CR instead of running past the buffer.
                if ((cont == 7) && (buffer != 13))
                {
                    Array.Copy(_tmp, 1, _tmp, 0, 6);
                    cont = 6;
                }

            } while (buffer != 13 || cont != 7);

            // The seven bytes of the LINKED text with its CR mark the sensor's answer to the
            // connection. The UI then starts the full read through OnProgModeReached.
            if (_tmp[0] == 0x4c && _tmp[1] == 0x49 && _tmp[2] == 0x4e && _tmp[3] == 0x4b && _tmp[4] == 0x45 && _tmp[5] == 0x44 && _tmp[6] == 0x0d) // LINKED
            {
                ProgModeReached progmode = new ProgModeReached(OnProgModeReached);
                Dispatcher.BeginInvoke(progmode);
            }
            else if (_tmp[0] == 0x06) // ACK
            {
                ByteReceived dataParser = new ByteReceived(OnByteReceived);
                // ACK and NAK carry no value; only the word is logged.
                Dispatcher.BeginInvoke(dataParser, new object[] { "ACK" });
            }
            else if (_tmp[0] == 0x15) // NAK
            {
                ByteReceived dataParser = new ByteReceived(OnByteReceived);
                Dispatcher.BeginInvoke(dataParser, new object[] { "NAK"});
            }
            else
            {
                // Counts each frame that is neither LINKED, ACK nor NAK, including addresses that
                // have no case below.
                ++dataReceived;

                // The address byte selects the decoding. A frame whose address has no case is
                // dropped after being counted.
                switch (_tmp[1])
                {
                    // standardizing int-like numbers
                    case 0x00: // Firmware Version
                    case 0x01: // S/N
                    case 0x02: // Gradient
                    case 0x03: // ChargePumb Stages
                    case 0x04: // CycleTime
                    case 0x06: // Invers Length
                    case 0x07: // StartWidth
                    case 0x08: // BlankWidth
                    case 0x09: // TrimInterval
                    case 0x0A: // Threshold
                    case 0x10: // ScaleFactor
                    case 0x12: // SSIResolution
                    case 0x13: // ErrorCounter
                    case 0x14: // ErrorValue
                    case 0x15: // Format Coding
                    case 0x16: // Format Alarmbit
                    case 0x17: // Bitlength
                    case 0x18: // SSI Filter
                    case 0x19: // Error Bit
                    case 0x1A: // Alarm Bit
                    case 0x1B: // SSI Mode
                    case 0x1C: // No. of Magnets
                    case 0x1D: // SSI Unit Direction
                    case 0x1E: // Alarm Voltage low
                    case 0x1F: // Alarm Voltage high
                    case 0x20: // Alarm Threshold low
                    case 0x21: // Alarm Threshold high
                    case 0x22: // Update Time
                    case 0x23: // Autodetection Active
                    case 0x24: // Gain
                    case 0x25: // OBMENO Minimum Peak
                    case 0x26: // Balluff Minimum Peak
                    case 0x27: // BT Status (On/Off)
                    case 0x28: // BT Password
                    case 0x29: // V25 Ref Volatge Value
                    case 0x2A: // Temperature Sensor AVG_Slope
                    case 0x2B: // BT Max Speed
                    case 0x2C: // BT Address high
                    case 0x2D: // BT Address low
                    case 0x2E: // AD Max
                    case 0x2F: // AD Slope
                        {
                            // Bytes 2 to 5 are formatted as eight hex digits and parsed back in
                            // base 16, which gives the big-endian value: bytes 00 00 0B 0E become
                            // 00000B0E, which is 2830.
                            string _tmpstr = string.Format("{0:X2}{1:X2}{2:X2}{3:X2}"
                                , _tmp[2], _tmp[3], _tmp[4], _tmp[5]);

                            uint _in = Convert.ToUInt32(_tmpstr, 16);

                            DataReceived uiHandler = new DataReceived(OnDataReceived);
                            // The value travels as decimal text, and OnDataReceived converts it
                            // back with Convert.ToInt32.
                            Dispatcher.BeginInvoke(uiHandler, new object[] { _in.ToString(), _tmp[1] });
                        }
                        break;

                    // The save replies and the raw temperature read are decoded the same way, but
                    // OnDataReceived has no case for them, so they only reach the log.
                    case 0x46: // Save as Factory
                    case 0x53: // Save as User
                    case 0x7A: // Temperature Sensor
                        {
                            string _tmpstr = string.Format("{0:X2}{1:X2}{2:X2}{3:X2}"
                                , _tmp[2], _tmp[3], _tmp[4], _tmp[5]);

                            uint _in = Convert.ToUInt32(_tmpstr, 16);

                            DataReceived uiHandler = new DataReceived(OnDataReceived);
                            Dispatcher.BeginInvoke(uiHandler, new object[] { _in.ToString(), _tmp[1] });
                        }
                        break;

                    // Voltage High Current
                    case 0x7D: // ThresholdHigh Sensor
                    case 0x7B: // ThresholdPWM Sensor
                        {
                            string _tmpstr = string.Format("{0:X2}{1:X2}{2:X2}{3:X2}"
                                , _tmp[2], _tmp[3], _tmp[4], _tmp[5]);

                            uint counts = Convert.ToUInt32(_tmpstr, 16);
                            // Counts become volts through LSB: 1000 counts give 1000 × 0.80566 /
                            // 1000 = 0.80566, which is posted as 0.81.
                            double value = counts * LSB / 1000.0;

                            DataReceived uiHandler = new DataReceived(OnDataReceived);
                            // Rounded to two places before posting, so the label shows at most two
                            // decimals.
                            Dispatcher.BeginInvoke(uiHandler, new object[] { Math.Round(value, 2).ToString(), _tmp[1] });
                        }
                        break;

                    case 0x5B: // VCC Sensor
                        {
                            string _tmpstr = string.Format("{0:X2}{1:X2}{2:X2}{3:X2}"
                                , _tmp[2], _tmp[3], _tmp[4], _tmp[5]);

                            uint counts = Convert.ToUInt32(_tmpstr, 16);
                            // The same volt value is multiplied by 8.05 and then 1.0 is added:
                            // 3000 counts give 2.41698 V, × 8.05 = 19.457, + 1 = 20.457, posted as
                            // 20.46.
                            double value = counts * LSB / 1000.0 * 8.05 + 1.0;

                            DataReceived uiHandler = new DataReceived(OnDataReceived);
                            Dispatcher.BeginInvoke(uiHandler, new object[] { Math.Round(value, 2).ToString(), _tmp[1] });
                        }
                        break;

                    case 0x7e: //µC Temperatur
                        {
                            string _tmpstr = string.Format("{0:X2}{1:X2}{2:X2}{3:X2}"
                                , _tmp[2], _tmp[3], _tmp[4], _tmp[5]);

                            uint counts = Convert.ToUInt32(_tmpstr, 16);
                            // Kept so the UI can show the raw counts next to the temperature.
                            TempCounts = counts;
                            // Computed signed and in double, so counts above Vref25 (below 25 °C)
                            // give a negative difference and the fraction is kept for the
                            // rounding. Example: Vref25 = 1000 and SLOPE = 40: counts = 980 gives
                            // 20 × 100 / 40 + 25 = 75, 983 gives 67.5, 1002 gives 20.
                            double value = ((double)Vref25 - counts) * 100 / SLOPE + V25_REF_TEMP;

                            DataReceived uiHandler = new DataReceived(OnDataReceived);
                            Dispatcher.BeginInvoke(uiHandler, new object[] { Math.Round(value, 2).ToString(), _tmp[1] });
                        }
                        break;

                    case 0x0B: // Modelnumber1
                    case 0x0C: // Modelnumber2
                    case 0x0D: // Modelnumber3
                    case 0x0E: // Modelnumber4
                    case 0x0F: // Modelnumber5
                        {
                            // Takes bytes 2 to 6 as characters, five in all, so the closing CR
                            // comes along. OnDataReceived trims it off with Remove(4) or
                            // Substring(0, 3).
                            for (var i = 2; i < (2 + 5); i++)
                            {
                                _str += (char)_tmp[i];
                            }
                        }
                        // _str starts empty on each call, so each model-number part is built on
                        // its own.
                        DataReceived modelparser = new DataReceived(OnDataReceived);
                        Dispatcher.BeginInvoke(modelparser, new object[] { _str, _tmp[1] });
                        break;

                    //special 5 reserved bytes index 1 for 3rd bit
                    case 0x05: // Sensorlenght - SSI Unit
                    case 0x11: // SSIScaleOffset
                        {
                            string _tmpstr = string.Format("{0:X2}{1:X2}{2:X2}{3:X2}"
                                , _tmp[2], _tmp[3], _tmp[4], _tmp[5]);

                            // Length and scale offset are scaled down by 1000 with integer
                            // division: 1500000 gives 1500 mm, and so does 1500999.
                            uint _in = Convert.ToUInt32(_tmpstr, 16);

                            //set it to mm
                            var _mm = _in / 1000;

                            DataReceived uiHandler = new DataReceived(OnDataReceived);
                            Dispatcher.BeginInvoke(uiHandler, new object[] { _mm.ToString(), _tmp[1] });
                        }
                        break;
                    case 0x3f: // Read Position
                        string _tmpstr1 = string.Format("{0:X2}{1:X2}{2:X2}{3:X2}"
                            , _tmp[2], _tmp[3], _tmp[4], _tmp[5]);

                        // Unlike the unsigned cases, Convert.ToInt32 with base 16 reads the eight
                        // digits as a signed 32-bit value, so FFFFFFFF gives -1.
                        int readptr = Convert.ToInt32(_tmpstr1, 16);

                        DataReceived uiHandler1 = new DataReceived(OnDataReceived);
                        Dispatcher.BeginInvoke(uiHandler1, new object[] { readptr.ToString(), _tmp[1] });
                        break;
                }
            }
        }

        #endregion Data Received

        /// <summary>
        /// Runs on the UI thread once the sensor answers LINKED. It stops the connection timer,
        /// shows the reading notice, swaps the connection layout for progressBar2 and calls
        /// readAllSensorData, which holds the UI thread while it sends its requests. Only after
        /// that does it move to the settings view (tbc_Window index 1, tbc_Settings index 0).
        /// </summary>
        private void OnProgModeReached()
        {
            dispatcherTimer.Stop(); // disconnect timer

            //Delay
            Thread.Sleep(10);

            ///Update UI first
            txtConInfo.Text = "Reading Sensor Data...";

            //UI Refreshment
            Thread.Sleep(10);

            // progressBar2 is the bar that readAllSensorData advances while tbc_Window is still on
            // tab 0.
            LayoutRoot.Visibility = Visibility.Collapsed;
            progressBar2.Visibility = Visibility.Visible;

            readAllSensorData();

            // The tab switch comes after the read loop, so progress during the read goes to
            // progressBar2 rather than progressBar1.
            tbc_Window.SelectedIndex = 1;
            tbc_Settings.SelectedIndex = 0;
        }

        /// <summary>
        /// Sends a read request ('R', 0x52) for every address from 0 to 47 (0x2F), 48 requests in
        /// all. The answers fill sensorParameter asynchronously. Does nothing in demo (Skip) mode.
        /// </summary>
        private void readAllSensorData()
        {
            if (Skip == false)
            {

                double percentComplete = 0.0; // Holds Percent Complete for ProgressBar
                progressBar2.Value = 0.0; // Sets Value to 0
                progressBar1.Value = 0.0; // Sets Value to 0
                // The loop below runs while i <= 47, so 48 addresses are read; the same 47 divides
                // the percentage.
                double MAX_COUNTER = 47.0; // Number of Adresses

                //while loading - always disable timer
                if (ContinuouslyTimer.IsEnabled)
                {
                    // Polling is stopped first, so no position requests are written in between the
                    // address reads.
                    ContinuouslyTimer.Stop();
                    btn_ReadPosition.Content = "Start Read";
                }

                UpdateProgressBarDelegate updateProgressBar2 = new UpdateProgressBarDelegate(progressBar2.SetValue);
                UpdateProgressBarDelegate updateProgressBar1 = new UpdateProgressBarDelegate(progressBar1.SetValue);
                // The grid is emptied here and refilled row by row by OnDataReceived as the
                // replies are handled.
                sensors.Clear();

                Thread.Sleep(100);

                for (byte i = 0x00; i <= MAX_COUNTER; i++)
                {
                    isSend = false;
                    SendData(0x52, i);
                    // Each address costs about 22 ms of sleeping (10 ms here, 2 ms in SendData and
                    // 10 ms after the progress update), so the 48 requests hold the UI thread for
                    // a little over a second.
                    Thread.Sleep(10);

                    // On the connection tab (index 0) progressBar2 is advanced; on any other tab,
                    // as with a reload from the settings, progressBar1 is.
                    if (tbc_Window.SelectedIndex == 0)
                    {
                        try
                        {
                            // Invoking through the dispatcher at Background priority from the UI
                            // thread lets queued work of higher priority run first, such as
                            // rendering and the replies posted by Bluetooth_DataReceived, so the
                            // bar and the grid can update during this loop.
                            Dispatcher.Invoke(updateProgressBar2, DispatcherPriority.Background, ProgressBar.ValueProperty, percentComplete);
                        }
                        catch (System.UnauthorizedAccessException)
                        {
                            MessageBox.Show("Error on reading data", "UnauthorizedAccessException!", MessageBoxButton.OK, MessageBoxImage.Warning);
                        }
                        catch (System.IO.IOException)
                        {
                            MessageBox.Show("Error on reading data", "IOException!", MessageBoxButton.OK, MessageBoxImage.Warning);
                        }
                        catch (System.ArgumentException)
                        {
                            MessageBox.Show("Error on reading data", "ArgumentException!", MessageBoxButton.OK, MessageBoxImage.Warning);
                        }
                        catch (System.Exception)
                        {
                            MessageBox.Show("Error on reading data", "Exception!", MessageBoxButton.OK, MessageBoxImage.Warning);
                        }
                    }
                    else
                    {
                        Dispatcher.Invoke(updateProgressBar1, DispatcherPriority.Background, ProgressBar.ValueProperty, percentComplete);
                    }

                    // The value is reported before it is advanced. It therefore runs 0, 100/47,
                    // and so on, and reaches 100 at address 47.
                    percentComplete += 100.0 / MAX_COUNTER;
                    Thread.Sleep(10);
                }
            }
        }

        /// <summary>
        /// Sends a two-byte request, command then address: for example 0x52 and 0x05 read address 5
        /// and are logged as [R][5]. Nothing is sent or logged in demo mode or while the port is
        /// closed, and each write is followed by a 2 ms pause.
        /// </summary>
        private void SendData(byte cmd, byte adr)
        {
            if (Skip == false)
            {
                byte[] sdata = new byte[2];
                sdata[0] = cmd;
                sdata[1] = adr;

                if (BluetoothPort.IsOpen)
                {
                    BluetoothPort.Write(sdata, 0, sdata.Length);
                    richTextBox1.AppendText("[" + Convert.ToChar(cmd) + "][" + adr + "]\r");
                    Thread.Sleep(2);
                }
            }
        }

        /// <summary>
        /// Once the user confirms, sends command 0x4C with address 0 and restarts the application,
        /// so the new instance reconnects and reads the sensor again.
        /// </summary>
        private void btn_ReloadFactory_Click(object sender, RoutedEventArgs e)
        {
            if (Skip == false)
            {
                MessageBoxResult result = MessageBox.Show("Are you sure you want to reload the Factory Parameters?", "Information",
                    MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (result == MessageBoxResult.Yes)
                {
                    if (Skip == false)
                    {
                        SendData(0x4c, 0x00);
                        RestartApplication();
                    }
                }
            }
        }

        /// <summary>
        /// The reader's foreground is switched to black for printing and back to white for the
        /// screen, while the document itself is set to black.
        /// </summary>
        private void btn_Report_Print_Click(object sender, RoutedEventArgs e)
        {
            FlowDocReader2.Foreground = Brushes.Black;
            FlowDocReader2.Print();
            FlowDocReader2.Foreground = Brushes.White;
            FlowDocReader2.Document.Foreground = Brushes.Black;
        }

        private void btn_Report_Print1_Click(object sender, RoutedEventArgs e)
        {
            FlowDocReader1.Foreground = Brushes.Black;
            FlowDocReader1.Print();
            FlowDocReader1.Foreground = Brushes.White;
            FlowDocReader1.Document.Foreground = Brushes.Black;
        }

        private void MenuItem_Login_Click(object sender, RoutedEventArgs e)
        {
            tbc_Window.SelectedIndex = 4;
        }

        /// <summary>
        /// Sends command 0x46. The sensor's reply with that address is only logged.
        /// </summary>
        private void btn_SaveAsFactory_Click(object sender, RoutedEventArgs e)
        {
            if (Skip == false)
            {
                SendData(0x46, 0x00);   //save as factory
            }
        }

        private void btn_Report_Close_Click(object sender, RoutedEventArgs e)
        {
            tbc_Window.SelectedIndex = 1;
        }

        private void btn_saveSettings_Click(object sender, RoutedEventArgs e)
        {
            if (Skip == false)
            {
                saveSettings_Click();
            }
        }

        /// <summary>
        /// Writes the settings shown on screen to the sensor as up to eleven six-byte frames:
        /// command 0x57, the address, then a big-endian 32-bit value. The decimal addresses match
        /// the hex read addresses in OnDataReceived (21 is 0x15 coding, 23 is 0x17 bit length, 18
        /// is 0x12 resolution, and so on), and command 0x53 then asks the sensor to keep them. The
        /// frames go straight to BluetoothPort rather than through SendData, so they are not
        /// logged, and sensorParameter is left unchanged.
        /// </summary>
        private void saveSettings_Click()
        {
            if (Skip == false)
            {
                //while loading - always disable timer
                if (ContinuouslyTimer.IsEnabled)
                {
                    ContinuouslyTimer.Stop();
                    btn_ReadPosition.Content = "Start Read";
                }

                int errcounter;
                int errvalue;

                // Each step adds 9 after it is reported, so the bar shows 0, 9, 18 and so on and
                // stands at 99 after the final save request.
                var percentComplete = 0.0;
                ProgressBar3.Value = 0.0; // Sets Value to 0

                UpdateProgressBarDelegate updateProgressBar = new UpdateProgressBarDelegate(ProgressBar3.SetValue);

                //Format Coding
                byte[] onebyte = new byte[6];
                // Bytes 2 to 4 stay zero for the one-byte settings. Only the error counter and
                // error value fill them, which is why they are cleared again before the
                // autodetection frame.
                onebyte[0] = 0x57;
                onebyte[1] = 21;
                onebyte[2] = 0x00;
                onebyte[3] = 0x00;
                onebyte[4] = 0x00;

                //GRAY or BINÄR
                if (rdbtn_Gray.IsChecked == true)
                {
                    // Gray sends 1 and binary sends 0.
                    onebyte[5] = 0x01;
                }
                else
                {
                    onebyte[5] = 0x00;
                }

                BluetoothPort.Write(onebyte, 0, onebyte.Length);
                Dispatcher.Invoke(updateProgressBar, DispatcherPriority.Background, ProgressBar.ValueProperty, percentComplete);
                percentComplete += 9.0;

                //Databits
                onebyte[1] = 23;
                // Combo index 0 sends 24 bits and index 1 sends 25, the two lengths that
                // OnDataReceived accepts.
                onebyte[5] = (byte)(cmb_DataLength.SelectedIndex + 24);
                BluetoothPort.Write(onebyte, 0, onebyte.Length);
                Dispatcher.Invoke(updateProgressBar, DispatcherPriority.Background, ProgressBar.ValueProperty, percentComplete);
                percentComplete += 9.0;

                //Resolution
                onebyte[1] = 18;
                // Indexes 0 to 4 send 5, 10, 20, 50 and 100 µm; the 1 µm entry (index 5) sends 1.
                switch (cmb_Resolution.SelectedIndex)
                {
                    case 0:
                        onebyte[5] = 5;
                        BluetoothPort.Write(onebyte, 0, onebyte.Length);
                        break;

                    case 1:
                        onebyte[5] = 10;
                        BluetoothPort.Write(onebyte, 0, onebyte.Length);
                        break;

                    case 3:
                        onebyte[5] = 50;
                        BluetoothPort.Write(onebyte, 0, onebyte.Length);
                        break;

                    case 4:
                        onebyte[5] = 100;
                        BluetoothPort.Write(onebyte, 0, onebyte.Length);
                        break;

                    case 2:
                        onebyte[5] = 20;
                        BluetoothPort.Write(onebyte, 0, onebyte.Length);
                        break;

                    case 5:
                        onebyte[5] = 1;
                        BluetoothPort.Write(onebyte, 0, onebyte.Length);
                        break;
                }
                // If none of the listed entries is selected, no resolution frame is sent, but the
                // bar still advances.
                Dispatcher.Invoke(updateProgressBar, DispatcherPriority.Background, ProgressBar.ValueProperty, percentComplete);
                percentComplete += 9.0;

                //Mode
                onebyte[1] = 27;
                if (rdbtn_Synchron.IsChecked == true)
                {
                    onebyte[5] = 1; //Synchron
                }
                else
                {
                    onebyte[5] = 0; //Asynchron
                }
                BluetoothPort.Write(onebyte, 0, onebyte.Length);
                Dispatcher.Invoke(updateProgressBar, DispatcherPriority.Background, ProgressBar.ValueProperty, percentComplete);
                percentComplete += 9.0;

                //Direction
                onebyte[1] = 29;
                if (rdbtn_Reverse.IsChecked == true)
                {
                    onebyte[5] = 1; //Reverse
                }
                else
                {
                    onebyte[5] = 0; //Forward
                }
                BluetoothPort.Write(onebyte, 0, onebyte.Length);
                Dispatcher.Invoke(updateProgressBar, DispatcherPriority.Background, ProgressBar.ValueProperty, percentComplete);
                percentComplete += 9.0;

                //Filter
                onebyte[1] = 24;
                // Indexes 0 to 3 send filter codes 1, 2, 4 and 8, the reverse of the mapping in
                // OnDataReceived. If none of those indexes is selected, no frame is sent.
                switch (cmb_Filter.SelectedIndex)
                {
                    case 0:
                        onebyte[5] = 1;
                        BluetoothPort.Write(onebyte, 0, onebyte.Length);
                        break;

                    case 1:
                        onebyte[5] = 2;
                        BluetoothPort.Write(onebyte, 0, onebyte.Length);
                        break;

                    case 2:
                        onebyte[5] = 4;
                        BluetoothPort.Write(onebyte, 0, onebyte.Length);
                        break;

                    case 3:
                        onebyte[5] = 8;
                        BluetoothPort.Write(onebyte, 0, onebyte.Length);
                        break;
                }
                Dispatcher.Invoke(updateProgressBar, DispatcherPriority.Background, ProgressBar.ValueProperty, percentComplete);
                percentComplete += 9.0;

                //ErrorCounter
                onebyte[1] = 19;
                try
                {
                    // Text that does not parse, or a value below 1, is replaced with 1 in the box,
                    // and that 1 is what gets sent.
                    errcounter = Convert.ToInt32(txb_ErrorCounter.Text);
                }
                catch (Exception)
                {
                    MessageBox.Show("Please enter a valid Error Counter (1 ... 4294967295)", "Exception!", MessageBoxButton.OK, MessageBoxImage.Warning);
                    txb_ErrorCounter.Text = "1";
                    // The reset text is parsed again, so the value sent is the one now shown in
                    // the box.
                    errcounter = Convert.ToInt32(txb_ErrorCounter.Text);
                }

                if (errcounter < 1)
                {
                    MessageBox.Show("Please enter a valid Error Counter (1 ... 4294967295)", "Exception!", MessageBoxButton.OK, MessageBoxImage.Warning);
                    txb_ErrorCounter.Text = "1";
                    errcounter = Convert.ToInt32(txb_ErrorCounter.Text);
                }

                // Split into big-endian bytes: 300 becomes 00 00 01 2C in bytes 2 to 5.
                onebyte[2] = (byte)(errcounter >> 24);
                onebyte[3] = (byte)(errcounter >> 16);
                onebyte[4] = (byte)(errcounter >> 8);
                onebyte[5] = (byte)errcounter;
                BluetoothPort.Write(onebyte, 0, onebyte.Length);
                Dispatcher.Invoke(updateProgressBar, DispatcherPriority.Background, ProgressBar.ValueProperty, percentComplete);
                percentComplete += 9.0;

                //ErrorValue
                onebyte[1] = 20;
                try
                {
                    errvalue = Convert.ToInt32(txb_ErrorValue.Text);
                }
                catch (Exception)
                {
                    MessageBox.Show("Please enter a valid Error Value (0 ... 16777215)", "Exception!", MessageBoxButton.OK, MessageBoxImage.Warning);
                    txb_ErrorValue.Text = "0";
                    errvalue = Convert.ToInt32(txb_ErrorValue.Text);
                }
                // Allowed values fit in 24 bits, so once this check passes, byte 2 of the frame is
                // 0.
                if (errvalue < 0 || errvalue > 16777215)
                {
                    MessageBox.Show("Please enter a valid Error Value (0 ... 16777215)", "Exception!", MessageBoxButton.OK, MessageBoxImage.Warning);
                    txb_ErrorValue.Text = "0";
                    errvalue = Convert.ToInt32(txb_ErrorValue.Text);
                }

                onebyte[2] = (byte)(errvalue >> 24);
                onebyte[3] = (byte)(errvalue >> 16);
                onebyte[4] = (byte)(errvalue >> 8);
                onebyte[5] = (byte)errvalue;
                BluetoothPort.Write(onebyte, 0, onebyte.Length);
                Dispatcher.Invoke(updateProgressBar, DispatcherPriority.Background, ProgressBar.ValueProperty, percentComplete);
                percentComplete += 9.0;

                //Autodetecttion
                onebyte[1] = 35; // Autodetection on/off
                // Clears the high bytes left over from the error value, which the one-byte frames
                // below would otherwise carry.
                onebyte[2] = 0x00;
                onebyte[3] = 0x00;
                onebyte[4] = 0x00;
                if (rdbtn_AutoDetectON.IsChecked == true)
                {
                    onebyte[5] = 1;
                }
                else
                {
                    onebyte[5] = 0;
                }

                BluetoothPort.Write(onebyte, 0, onebyte.Length);
                Dispatcher.Invoke(updateProgressBar, DispatcherPriority.Background, ProgressBar.ValueProperty, percentComplete);
                percentComplete += 9.0;

                // Balluff Gain
                onebyte[1] = 36;
                if (rdbtn_HighGain.IsChecked == true)
                {
                    onebyte[5] = 1;
                }
                else
                {
                    onebyte[5] = 0;
                }

                BluetoothPort.Write(onebyte, 0, onebyte.Length);
                Dispatcher.Invoke(updateProgressBar, DispatcherPriority.Background, ProgressBar.ValueProperty, percentComplete);
                percentComplete += 9.0;

                //BT On/Off
                onebyte[1] = 39;
                if (rdbtn_BTEnable.IsChecked == true)
                {
                    onebyte[5] = 1;
                }
                else
                {
                    onebyte[5] = 0;
                }

                BluetoothPort.Write(onebyte, 0, onebyte.Length);
                Dispatcher.Invoke(updateProgressBar, DispatcherPriority.Background, ProgressBar.ValueProperty, percentComplete);
                percentComplete += 9.0;

                //Send save to user
                SendData(0x53, 0x00);
                // The grid is rebuilt from sensorParameter, which this method does not update, so
                // it shows the stored values rather than the ones just written.
                updateGUI();

                Dispatcher.Invoke(updateProgressBar, DispatcherPriority.Background, ProgressBar.ValueProperty, percentComplete);
            }
        }

        /// <summary>
        /// Sends a six-byte frame: command, address, then the four bytes of data in reverse order.
        /// With BitConverter.GetBytes on a little-endian machine this puts big-endian bytes on the
        /// wire: 300 arrives as 2C 01 00 00 and is sent as 00 00 01 2C. data needs at least four
        /// bytes. The log prints data in its own order, 2C-01-00-00 in this example.
        /// </summary>
        private void SendData(byte cmd, byte adr, byte[] data)
        {
            if (Skip == false)
            {
                byte[] sdata = new byte[6];
                sdata[0] = cmd;
                sdata[1] = adr;
                sdata[2] = data[3];
                sdata[3] = data[2];
                sdata[4] = data[1];
                sdata[5] = data[0];

                if (BluetoothPort.IsOpen)
                {
                    BluetoothPort.Write(sdata, 0, sdata.Length);
                    richTextBox1.AppendText("[" + Convert.ToChar(cmd) + "][" + adr + "][" + BitConverter.ToString(data) + "]\r");
                    Thread.Sleep(2);
                }
            }
        }

        /// <summary>
        /// Runs after the constructor has reloaded the settings, so the combo starts with the saved
        /// port name.
        /// </summary>
        private void InitializeControlValues()
        {
            cmb_port.Text = BluetoothSettings.Port;
        }

        /// <summary>
        /// Runs on the worker thread started by Window_Loaded_1 and tries to open the port. The
        /// loop allows ten attempts 50 ms apart, but openCOMPort ends with bw.CancelAsync, so
        /// CancellationPending is set after the first attempt and the next pass stops with
        /// e.Cancel. In effect the port is tried once.
        /// </summary>
        private void bw_DoWork(object sender, DoWorkEventArgs e)
        {
            if (Skip == false)
            {
                BackgroundWorker worker = sender as BackgroundWorker;

                for (int i = 1; i <= 10; i++)
                {
                    if (worker.CancellationPending == true)
                    {
                        e.Cancel = true;
                        break;
                    }
                    else
                    {
                        openSerialPort();
                        Thread.Sleep(50);
                        worker.ReportProgress(i * 10);
                    }
                }
            }
        }

        /// <summary>
        /// Loads a settings XML file into UserSettings and copies each value into sensorParameter
        /// and its controls, accepting only the values the controls offer. An invalid coding, bit
        /// length, filter, mode or direction keeps its old value and shows a warning, an invalid
        /// resolution is skipped without a message, and the error counter and error value are taken
        /// as they are. Outside demo mode it then offers to send the values with saveSettings_Click
        /// and restart. Any exception, including one from a malformed file, closes the reader and
        /// shows Invalid File.
        /// </summary>
        private void MenuItem_Open_Click(object sender, RoutedEventArgs e)
        {
            // The serializer is built from UserSettings' runtime type, so the file must hold that
            // structure.
            XmlSerializer parameterParser = new XmlSerializer(UserSettings.GetType());
            OpenFileDialog _openFileDialog = new OpenFileDialog();
            _openFileDialog.DefaultExt = ".xml"; // Default file extension
            _openFileDialog.Filter = "xml files (*.xml)|*.xml|All files (*.*)|*.*"; // Filter files by extension 

            Nullable<bool> result = _openFileDialog.ShowDialog();

            if (result == true)
            {
                // The reader is closed on the success path and again in the catch, so an exception
                // anywhere below still releases the file.
                StreamReader reader = new StreamReader(_openFileDialog.FileName);
                try
                {
                    UserSettings = (USERSETTINGS_STRUCT)parameterParser.Deserialize(reader);

                    //Resolution
                    if (UserSettings.resolution == 1 || UserSettings.resolution == 5 ||
                        UserSettings.resolution == 10 || UserSettings.resolution == 20
                        || UserSettings.resolution == 50 || UserSettings.resolution == 100)
                    {
                        sensorParameter.ssi.resolution = UserSettings.resolution;
                        switch (sensorParameter.ssi.resolution)
                        {
                            case 5:
                                cmb_Resolution.SelectedIndex = 0;
                                break;

                            case 10:
                                cmb_Resolution.SelectedIndex = 1;
                                break;

                            case 50:
                                cmb_Resolution.SelectedIndex = 3;
                                break;

                            case 100:
                                cmb_Resolution.SelectedIndex = 4;
                                break;

                            case 20:
                                cmb_Resolution.SelectedIndex = 2;
                                break;

                            // The hidden combo entry is shown so that the value can be displayed.
                            case 1:
                                cmb_Resolution.SelectedIndex = 5;
                                cmbi_1u.Visibility = Visibility.Visible;
                                break;

                            default:
                                break;
                        }
                    }

                    //ErrorCounter
                    sensorParameter.ssi.errorcounter = UserSettings.errorcounter;
                    // The error counter and error value are copied without range checks here;
                    // saveSettings_Click checks them if the user agrees to send.
                    txb_ErrorCounter.Text = sensorParameter.ssi.errorcounter.ToString();

                    //ErrorValue
                    sensorParameter.ssi.errordata = UserSettings.errordata;
                    txb_ErrorValue.Text = sensorParameter.ssi.errordata.ToString();

                    //Coding
                    if (UserSettings.coding == 1 || UserSettings.coding == 0)
                    {
                        sensorParameter.ssi.dataformat.coding = UserSettings.coding;
                        if (sensorParameter.ssi.dataformat.coding == (int)SSIDataFormat.GRAY)
                        {
                            rdbtn_Gray.IsChecked = true;
                            rdbtn_Binary.IsChecked = false;
                        }
                        else
                        {
                            rdbtn_Binary.IsChecked = true;
                            rdbtn_Gray.IsChecked = false;
                        }
                    }
                    else
                    {
                        MessageBox.Show("Error in reading Coding data from file", "Information",
                            MessageBoxButton.OK, MessageBoxImage.Warning);
                    }

                    //Databit
                    if (UserSettings.nbit == 24 || UserSettings.nbit == 25)
                    {
                        sensorParameter.ssi.dataformat.nbit = UserSettings.nbit;
                        switch (sensorParameter.ssi.dataformat.nbit)
                        {
                            case 24:
                                cmb_DataLength.SelectedIndex = 0;
                                break;

                            case 25:
                                cmb_DataLength.SelectedIndex = 1;
                                break;

                            default:
                                break;
                        }
                    }
                    else
                    {
                        MessageBox.Show("Error in reading Data length from file", "Information",
                            MessageBoxButton.OK, MessageBoxImage.Warning);
                    }

                    //Filter
                    if (UserSettings.filter == 1 || UserSettings.filter == 2 || UserSettings.filter == 4 || UserSettings.filter == 8)
                    {
                        sensorParameter.ssi.dataformat.filter = UserSettings.filter;
                        switch (sensorParameter.ssi.dataformat.filter)
                        {
                            case 3:
                                break;

                            case 1:
                                cmb_Filter.SelectedIndex = 0;
                                break;

                            case 2:
                                cmb_Filter.SelectedIndex = 1;
                                break;

                            case 4:
                                cmb_Filter.SelectedIndex = 2;
                                break;

                            case 8:
                                cmb_Filter.SelectedIndex = 3;
                                break;

                            default:
                                 break;
                        }
                    }
                    else
                    {
                        MessageBox.Show("Error in reading Filter data from file", "Information",
                            MessageBoxButton.OK, MessageBoxImage.Warning);
                    }

                    //SSI Mode
                    if (UserSettings.mode == 1 || UserSettings.mode == 0) // synch
                    {
                        // The cycle time follows the mode. calculateCT works from the length box,
                        // or from the last valid length when the box is empty or unreadable, and
                        // the synchronous or asynchronous Prog value becomes
                        // sensorParameter.cycletime. saveSettings_Click has no cycle-time frame,
                        // so this value reaches only the grid and the reports.
                        sensorParameter.ssi.measmode.mode = UserSettings.mode;
                        //Calculate CT before saving
                        calculateCT();
                        if (sensorParameter.ssi.measmode.mode == (int)MeasuringMode.SYNCHRON)
                        {
                            rdbtn_Synchron.IsChecked = true;
                            rdbtn_Asynchron.IsChecked = false;
                            sensorParameter.cycletime = CTSyncProg;
                        }
                        else
                        {
                            rdbtn_Synchron.IsChecked = false;
                            rdbtn_Asynchron.IsChecked = true;
                            sensorParameter.cycletime = CTAsyncProg;
                        }
                    }
                    else
                    {
                        MessageBox.Show("Error in Measuring Mode data from file", "Information",
                            MessageBoxButton.OK, MessageBoxImage.Warning);
                    }

                    //Direction
                    if (UserSettings.direction == 1 || UserSettings.direction == 0)
                    {
                        sensorParameter.ssi.measmode.direction = UserSettings.direction;
                        if (sensorParameter.ssi.measmode.direction == (int)MeasuringDirection.Reverse)
                        {
                            rdbtn_Reverse.IsChecked = true;
                            rdbtn_Forward.IsChecked = false;
                        }
                        else
                        {
                            rdbtn_Reverse.IsChecked = false;
                            rdbtn_Forward.IsChecked = true;
                        }
                    }
                    else
                    {
                        MessageBox.Show("Error in direction data from file", "Information",
                            MessageBoxButton.OK, MessageBoxImage.Warning);
                    }

                    // The grid is rebuilt from the loaded values before the user is asked whether
                    // to send them.
                    updateGUI();
                    reader.Close();

                    if (Skip == false)
                    {
                        MessageBoxResult saveResult = MessageBox.Show("Do you want to save the parameters loaded from the file?", "Information",
                                    MessageBoxButton.YesNo, MessageBoxImage.Question);
                        if (saveResult == MessageBoxResult.Yes)
                        {
                            saveSettings_Click();
                            RestartApplication();
                        }
                    }
                }
                catch (Exception)
                {
                    reader.Close();
                    MessageBox.Show("Invalid File", "Exception!", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
        }

        /// <summary>
        /// Closing the window runs Window_Closed_1, which saves the port choice (SavePortSettings)
        /// and ends the session with 0x21. The port is then freed for the new instance, which
        /// opens the chosen port and reads the sensor afresh.
        /// </summary>
        private void RestartApplication()
        {
            Close();
            BluetoothPort.Close();
            System.Diagnostics.Process.Start(Application.ResourceAssembly.Location);
            Application.Current.Shutdown();
        }

        /// <summary>
        /// Lists every field of sensorParameter in the expert report on tab 5. It serializes the
        /// structure to SSI_Settings plus the serial number plus .xml in the working directory,
        /// overwriting any earlier file for that sensor, and then reads the file back. Each element
        /// becomes one list line: an element whose next node is whitespace becomes a dashed
        /// separator, and any other element becomes its name, a tab and its text.
        /// </summary>
        private void MenuItem_ExpertReport_Click(object sender, RoutedEventArgs e)
        {
            tbc_Window.SelectedIndex = 5;

            //parse parameter struct to xml
            string _xmlline = "";
            string _savefilename = "SSI_Settings" + sensorParameter.serialnumber + ".xml";

            XmlSerializer parameterParser = new XmlSerializer(sensorParameter.GetType());
            StreamWriter _streamWriter = new StreamWriter(_savefilename);
            parameterParser.Serialize(_streamWriter, sensorParameter);
            _streamWriter.Close();

            // create XML as List for FlowDocumentReader
            List List1 = new List();

            // clear FlowDocument
            FlowDocReader2.Document.Blocks.Clear();

            // read name and value of XML as List
            XmlReader reader = XmlReader.Create(_savefilename);
            Run header = new Run("GBS SSI: Settings");
            Paragraph p0 = new Paragraph(header);
            FlowDocReader2.Document.Blocks.Add(p0);

            while (reader.Read())
            {
                switch (reader.NodeType)
                {
                    case XmlNodeType.Element:
                        _xmlline = reader.Name;
                        // Reads one node ahead: either the element's text or the whitespace before
                        // its first child.
                        reader.Read();

                        if (reader.NodeType == XmlNodeType.Whitespace)
                        {
                            _xmlline = "------------------------";
                        }
                        else
                        {
                            _xmlline = _xmlline + ":\t" + reader.Value;
                        }

                        Run print1 = new Run(_xmlline);
                        Paragraph p1 = new Paragraph(print1);
                        ListItem item1 = new ListItem(p1);
                        List1.ListItems.Add(item1);
                        break;
                }
            }
            reader.Close();
            FlowDocReader2.Document.Blocks.Add(List1);
        }

        /// <summary>
        /// Fills the printable report on tab 3 from sensorParameter, using the same conversions as
        /// the grid. Where a value matches no branch, the text falls back: any charge-pump code
        /// other than 0 or 2 prints as 4 Stage, and a filter code outside the four listed leaves
        /// the previous filter text in place.
        /// </summary>
        private void MenuItem_Click(object sender, RoutedEventArgs e)
        {
            // create symbolic report to be printed by FlowDocumentReader later

            tbc_Window.SelectedIndex = 3;

            //Report-View Sensor Information
            tx_RepVersion.Text = "Version: " + Version; //PC-Soft-Version
            tx_RepSerialNum.Text = sensorParameter.serialnumber.ToString();
            string _modelnumber = sensorParameter.modelnumber1_4 + sensorParameter.modelnumber5_8 + sensorParameter.modelnumber9_12 + sensorParameter.modelnumber13_16 + sensorParameter.modelnumber17_20;
            tx_RepModel.Text = _modelnumber;
            tx_RepFirmware.Text = sensorParameter.firmware.ToString();
            double _gradient = sensorParameter.gradient / 100.0;
            tx_RepGradient.Text = (_gradient.ToString() + " m/s");
            tx_RepLength.Text = (sensorParameter.length.ToString() + " mm");

            //Measurement Mode
            int _cycletime = sensorParameter.cycletime / 4;
            tx_RepCycleTime.Text = (_cycletime.ToString() + " µs");
            tx_RepScale.Text = sensorParameter.ssi.scalefactor.ToString();
            if (sensorParameter.chargepump == 0)
            {
                tx_RepChargePump.Text = "1 Stage";
            }
            else if (sensorParameter.chargepump == 2)
            {
                tx_RepChargePump.Text = "2 Stage";
            }
            else
            {
                tx_RepChargePump.Text = "4 Stage";
            }
            tx_RepThreshold.Text = sensorParameter.thresholdmulti.ToString() + "%";

            // Bluetooth
            if (sensorParameter.bt.Mode == (int)BTMode.Enable)
            {
                tx_RepBTMode.Text = "Enable";
            }
            else
            {
                tx_RepBTMode.Text = "Disable";
            }
            // Both halves are printed as decimal numbers and joined without padding, so 12 and 345
            // give 12345.
            string _address = sensorParameter.bt_adress.Address_h.ToString() + sensorParameter.bt_adress.Address_l.ToString();
            tx_RepBTAddress.Text = _address;

            //SSI Settings
            if (sensorParameter.ssi.dataformat.coding == (int)SSIDataFormat.BINARY)
            {
                tx_RepFormat.Text = "Binary";
            }
            else
            {
                tx_RepFormat.Text = "Gray";
            }

            tx_RepDataLenght.Text = (sensorParameter.ssi.dataformat.nbit.ToString() + " bits");

            tx_RepResolution.Text = (sensorParameter.ssi.resolution.ToString() + " µm");

            if (sensorParameter.ssi.measmode.mode == (int)MeasuringMode.ASYNCHRON)
            {
                tx_RepMeasMode.Text = "Asynchron";
            }
            else
            {
                tx_RepMeasMode.Text = "Synchron";
            }

            if (sensorParameter.ssi.measmode.direction == (int)MeasuringDirection.Forward)
            {
                tx_RepDirection.Text = "Forward";
            }
            else
            {
                tx_RepDirection.Text = "Reverse";
            }

            if (sensorParameter.ssi.dataformat.filter == (int)SSIFilter.NOFILTER)
            {
                tx_RepFilter.Text = "No Filter";
            }
            else if (sensorParameter.ssi.dataformat.filter == (int)SSIFilter.FILTERGRAD2)
            {
                tx_RepFilter.Text = "Grad 2";
            }
            else if (sensorParameter.ssi.dataformat.filter == (int)SSIFilter.FILTERGRAD4)
            {
                tx_RepFilter.Text = "Grad 4";
            }
            else if (sensorParameter.ssi.dataformat.filter == (int)SSIFilter.FILTERGRAD8)
            {
                tx_RepFilter.Text = "Grad 8";
            }

            //SSI-Error Settings
            tx_RepErrorCounter.Text = sensorParameter.ssi.errorcounter.ToString();
            tx_RepError_Value.Text = sensorParameter.ssi.errordata.ToString();

            //Autodetection Settigns
            if (sensorParameter.hw.AutoDetection == (int)Autodetection.ON)
            {
                tx_RepADMode.Text = "Enable";
            }
            else
            {
                tx_RepADMode.Text = "Disable";
            }
            if (sensorParameter.hw.BalluffBit == (int)Gain.Low)
            {
                tx_RepADGain.Text = "Low";
            }
            else
            {
                tx_RepADGain.Text = "High";
            }
            tx_RepADHighPeak.Text = sensorParameter.hw.BalluffminPeak.ToString();
            tx_RepADLowPeak.Text = sensorParameter.hw.MTSminPeak.ToString();
        }

        /// <summary>
        /// Saves the port choice, stops polling and, outside demo mode, sends command 0x21 with
        /// address 0 before announcing the disconnect.
        /// </summary>
        private void OnClose(object sender, CancelEventArgs args)
        {
            SavePortSettings();
            ContinuouslyTimer.Stop();
            if (Skip == false)
            {
                SendData(0x21, 0x00);

                MessageBox.Show("Bluetooth® communication disconnected", "Bluetooth® disconnected", MessageBoxButton.OK, MessageBoxImage.Information);
            }

            this.Close();
        }

        /// <summary>
        /// Stores the port box text in the user settings and saves them, so the next start opens
        /// that port.
        /// </summary>
        private void SavePortSettings()
        {
            BluetoothSettings.Port = cmb_port.Text;
            BluetoothSettings.Save();
        }

        /// <summary>
        /// Turns openCOMPort's error flag into an open result. On an error it shows a second
        /// warning naming the port, after openCOMPort's own exception message, and returns false. A
        /// true result only means that no exception occurred: when the port was already open,
        /// openCOMPort closes it and this method still returns true.
        /// </summary>
        private bool openSerialPort()
        {
            if (openCOMPort()) // open port
            {
                MessageBox.Show("Could not open COM Port: " + BluetoothPort.PortName + "\r" +
                                                              "Most likely it is already in use, has been removed, or is unavailable.", "COM Port: " + BluetoothPort.PortName + " Unavalible!", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false; // port is not open
            }
            else // so now port should be open
            {
                return true; // port is open
            }
        }

        /// <summary>
        /// Any selection, even the current port, stops polling, updates the status text and
        /// restarts the application. The closed handler saves the new port, and the new instance
        /// opens it.
        /// </summary>
        private void cmb_port_DropDownClosed(object sender, EventArgs e)
        {
            if (ContinuouslyTimer.IsEnabled)
            {
                ContinuouslyTimer.Stop();
            }

            canvas_Wait.Visibility = Visibility.Hidden;
            txtConInfo.Text = "New Port Selected.";

            txtConInfo2.Visibility = Visibility.Visible;

            RestartApplication();
        }

        private void btn_SaveAsUser_Click(object sender, RoutedEventArgs e)
        {
            if (Skip == false)
            {
                SendData(0x53, 0x00);   //save as user
            }
        }

        private void Button_Cancel_Click(object sender, RoutedEventArgs e)
        {
            tbc_Window.SelectedIndex = 1;
        }

        private void Button_OK_Click(object sender, RoutedEventArgs e)
        {
            Login();
            tbc_Window.SelectedIndex = 1;
        }

        private void Login()
        {
        }

        #endregion Local Functions

        #region MainWindow

        /// <summary>
        /// Settings are reloaded before InitializeControlValues copies the saved port into the
        /// combo. The DataReceived handler is attached once here. The address combo is filled with
        /// the EEPROMData values, and btn_read_Click and btn_write_Click send its SelectedIndex as
        /// the address, so each value's position in that list, not the value itself, is the address
        /// used. The sensors collection becomes dp_Main's data context, and the worker is set up
        /// for progress and cancellation before Window_Loaded_1 starts it.
        /// </summary>
        public MainWindow()
        {
            BluetoothSettings.Reload();
            InitializeComponent();
            InitializeControlValues();

            //Serielport
            BluetoothPort.DataReceived += new SerialDataReceivedEventHandler(Bluetooth_DataReceived);

            //Fill Adress ComboBox
            cmb_adress.ItemsSource = Enum.GetValues(typeof(EEPROMData));
            cmb_adress.SelectedIndex = 0;

            sensors = new SensorDatas();
            dp_Main.DataContext = sensors;

            //Loading
            bw.WorkerReportsProgress = true;
            bw.WorkerSupportsCancellation = true;
            bw.DoWork += new DoWorkEventHandler(bw_DoWork);
        }

        /// <summary>
        /// Toggles the port. An open port is closed; a closed one is opened on the saved port name
        /// with no handshake and then sent an R? position request through SendProg, with other port
        /// settings left as they are. It returns true only when opening threw, after showing the
        /// exception text, and it ends by asking the loading worker to cancel.
        /// </summary>
        private bool openCOMPort()
        {
            bool _erroropenport = false;

            if (BluetoothPort.IsOpen)
            {
                BluetoothPort.Close();
            }
            else //already closed so open
            {
                try
                {
                    //Set Port
                    BluetoothPort.PortName = BluetoothSettings.Port;
                    BluetoothPort.Handshake = Handshake.None;

                    if (BluetoothPort.IsOpen)
                    {
                        BluetoothPort.Close();
                    }

                    //Open Port
                    BluetoothPort.Open();
                    SendProg();
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message);
                    _erroropenport = true;
                }
            }

            //Background-Loading
            bw.CancelAsync();
            return _erroropenport;
        }

        /// <summary>
        /// Called every 20 ms once btn_ReadPosition_Click has started the timer. Each R? request
        /// draws a 0x3F reply, which OnDataReceived turns into the position label and a chart
        /// point.
        /// </summary>
        private void ContinuouslyTimer_Tick(object sender, EventArgs e)
        {
            if (Skip == false)
            {
                BluetoothPort.Write("R?");
            }
        }

        /// <summary>
        /// Writes the R? request as text. Only InvalidCastException is caught here, so other write
        /// errors go to the caller; within openCOMPort they land in its catch.
        /// </summary>
        private void SendProg()
        {
            if (Skip == false)
            {
                try
                {
                    BluetoothPort.Write("R?");
                }
                catch (InvalidCastException)
                {
                }
            }
        }

        /// <summary>
        /// Lists the ports present now, selects the saved one, builds the chart and then starts
        /// bw_DoWork, which opens the port on a worker thread so that this handler returns quickly.
        /// </summary>
        private void Window_Loaded_1(object sender, RoutedEventArgs e)
        {
            tbc_Window.SelectedIndex = 0;
            version.Text = "Version: " + Version;

            cmb_port.Items.Clear();
            string[] portnames = SerialPort.GetPortNames();
            foreach (string portname in portnames)
            {
                cmb_port.Items.Add(portname); // SerialPort.GetPortNames()
            }
            cmb_port.SelectedValue = BluetoothSettings.Port;

            initChart();

            // After the port opens, the sensor's LINKED reply is what triggers OnProgModeReached
            // and the full read.
            bw.RunWorkerAsync();
        }

        /// <summary>
        /// Demo mode: Skip stays set for the rest of the session, which turns each send path into a
        /// no-op, and the window moves straight to the settings view without reading the sensor.
        /// </summary>
        private void OnSkip_Click(object sender, RoutedEventArgs e)
        {
            Skip = true;
            dispatcherTimer.Stop();
            ContinuouslyTimer.Stop();

            Item0.Text = "COM Port DEMO.";
            tbc_Window.SelectedIndex = 1;
            tbc_Settings.SelectedIndex = 0;
        }

        /// <summary>
        /// Entering settings tab 2 reads the ADC values, and entering tab 1 asks once for the
        /// position. The 20 ms pause after that write runs on the UI thread.
        /// </summary>
        private void tbc_SettingsChanged(object sender, SelectionChangedEventArgs e)
        {
            if (Skip == false)
            {
                //ADC could not read parallel
                if (tbc_Settings.SelectedIndex == 2)
                {
                    btn_readADC_Click(this, null);
                }
                if (tbc_Settings.SelectedIndex == 1)
                {
                    BluetoothPort.Write("R?\r");
                    Thread.Sleep(20);
                }
            }
        }

        private void mtssensor_Click(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Toggles 20 ms position polling, switching the button text between Stop Read and Start
        /// Read.
        /// </summary>
        private void btn_ReadPosition_Click(object sender, RoutedEventArgs e)
        {
            if (!ContinuouslyTimer.IsEnabled)
            {
                // Removed first, so that a start after a stop leaves one handler and not two.
                ContinuouslyTimer.Tick -= new EventHandler(ContinuouslyTimer_Tick);
                ContinuouslyTimer.Tick += new EventHandler(ContinuouslyTimer_Tick);
                // At 20 ms, if each request is answered, 50 positions arrive per second and each
                // shifts the 500-sample chart by one, so the chart spans about ten seconds.
                ContinuouslyTimer.Interval = new TimeSpan(0, 0, 0, 0, 20);
                ContinuouslyTimer.Start();
                btn_ReadPosition.Content = "Stop Read";
            }
            else
            {
                ContinuouslyTimer.Stop();
                btn_ReadPosition.Content = "Start Read";
            }
        }

        private void btn_ReadThreshold_Click(object sender, RoutedEventArgs e)
        {
        }

        private void btn_Chart_Click(object sender, RoutedEventArgs e)
        {
            tbc_Window.SelectedIndex = 2;
        }

        private void btn_openCOMPORT_Click(object sender, RoutedEventArgs e)
        {
            openSerialPort();
        }

        private void btn_sendProg_Click(object sender, RoutedEventArgs e)
        {
            SendProg();
        }

        private void btn_readAll_Click(object sender, RoutedEventArgs e)
        {
            readAllSensorData();
        }

        /// <summary>
        /// Reads the address chosen in cmb_adress, taken as its SelectedIndex.
        /// </summary>
        private void btn_read_Click(object sender, RoutedEventArgs e)
        {
            if (Skip == false)
            {
                SendData(0x52, (byte)cmb_adress.SelectedIndex);
            }
        }

        /// <summary>
        /// Sends the number in txb_data to the chosen address through the six-byte SendData, which
        /// puts it on the wire big-endian. Text that is not a number in 0 to 4294967295 shows a
        /// message and sends nothing.
        /// </summary>
        private void btn_write_Click(object sender, RoutedEventArgs e)
        {
            if (Skip == false)
            {
                uint data;
                try
                {
                    data = Convert.ToUInt32(txb_data.Text);
                }
                catch (Exception)
                {
                    MessageBox.Show("Please enter a valid Data value (0 ... 4294967295)", "Exception!", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                SendData(0x57, (byte)cmb_adress.SelectedIndex, BitConverter.GetBytes(data));
            }
        }

        /// <summary>
        /// Has no Skip check of its own, but SendData does nothing in demo mode.
        /// </summary>
        private void btn_save_Click(object sender, RoutedEventArgs e)
        {
            SendData(0x53, 0x00);   //save as user
        }

        private void btn_ChartClose_Click(object sender, RoutedEventArgs e)
        {
            tbc_Window.SelectedIndex = 1;
        }

        private void updatePosGUI()
        {
            string _lbl_position = lbl_Position.Content.ToString();
        }

        /// <summary>
        /// Polling is paused around the save request and started again afterwards, even if it was
        /// not running before the click.
        /// </summary>
        private void btn_saveAdj_Click(object sender, RoutedEventArgs e)
        {
            ContinuouslyTimer.Stop();

            SendData(0x53, 0x00);

            ContinuouslyTimer.Start();
        }

        private void btn_Calculate_Click(object sender, RoutedEventArgs e)
        {
            calculateCT();
            calculateSF();
        }

        /// <summary>
        /// Derives the asynchronous and synchronous cycle times from the length in mm and suggests
        /// a charge-pump stage. The asynchronous time uses one of three linear formulas chosen by
        /// length; the synchronous time always uses the formula for lengths above 600 mm. Example
        /// with 500 mm: 500000/343 + 170 = 1627.73, /4 + 0.5 = 407.43, giving 407 µs and 1628;
        /// synchronous 500000/668 + 208 = 956.50, /4 + 0.5 = 239.63, giving 240 µs and 960.
        /// </summary>
        private void calculateCT()
        {
            // A length that is not a number is warned about and, like an empty box, keeps the
            // previous length.
            if ("" != txb_Length.Text)
            {
                try
                {
                    ilength = Convert.ToInt32(txb_Length.Text);
                }
                catch (Exception)
                {
                    MessageBox.Show("Please enter a valid Length", "Exception!", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }

            // A length of 0 or less matches no range, so ctasync keeps its previous value.
            if (ilength > 0 && ilength <= 299)
            {
                // Example with 200 mm: 200000/167 + 528 = 1725.61, /4 + 0.5 = 431.90, giving 432
                // µs and 1728.
                ctasync = ((ilength * 1000) / 167.0) + 528.0;
            }
            if (ilength > 299 && ilength <= 600)
            {
                ctasync = ((ilength * 1000) / 343.0) + 170.0;
            }
            if (ilength > 600)
            {
                // Example with 1000 mm: 1000000/668 + 208 = 1705.01, /4 + 0.5 = 426.75, giving 427
                // µs and 1708.
                ctasync = ((ilength * 1000) / 668.0) + 208.0;
            }

            // Convert.ToInt16 itself rounds to the nearest integer, with halves going to the even
            // one, so adding 0.5 first rounds most fractions up: both 406.4 and 406.93 become 407,
            // while an exact 406.0 stays 406.
            CTAsync = Convert.ToInt16((ctasync / 4.0) + .5);
            // The Prog value is four times the µs figure, the same factor that OnDataReceived and
            // updateGUI divide by for display.
            CTAsyncProg = CTAsync * 4;
            lbl_CycleTimeAsync.Content = CTAsync + "µs";
            lbl_CycleTimeProgAsync.Content = Convert.ToString(CTAsyncProg);

            ctsync = ((ilength * 1000) / 668.0) + 208.0;
            CTSync = Convert.ToInt16((ctsync / 4.0) + .5);
            CTSyncProg = CTSync * 4;
            lbl_CycleTimeSync.Content = CTSync + "µs";
            lbl_CycleTimeProgSync.Content = Convert.ToString(CTSyncProg);

            // Charge pump choice by length: 51 to 440 mm is 1 stage, 441 to 1200 mm is 2 stages,
            // 1201 mm and above is 4 stages. Other lengths keep the current choice.
            if (ilength > 50 && ilength <= 440)
            {
                rdbtn_1Stages.IsChecked = true;
            }
            if (ilength > 440 && ilength <= 1200)
            {
                rdbtn_2Stages.IsChecked = true;
            }
            if (ilength > 1200)
            {
                rdbtn_4Stages.IsChecked = true;
            }
        }

        /// <summary>
        /// The scale factor is the gradient times 4096 / 100, rounded: a gradient of 2830 gives
        /// 115916.8 and so 115917. An empty box counts as 0 and shows 0; an unparsable one shows a
        /// message and leaves the label unchanged.
        /// </summary>
        private void calculateSF()
        {
            int gradient = 0;
            int ScaleFactor = 0;

            if ("" != txb_Gradient.Text)
            {
                try
                {
                    gradient = Convert.ToInt32(txb_Gradient.Text);
                }
                catch (Exception)
                {
                    MessageBox.Show("Please enter a valid Gradient", "Exception!", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
            }

            double scaled = (gradient * 4096 / 100.0);
            ScaleFactor = Convert.ToInt32(Math.Round(scaled));

            lbl_ScaleFactor.Content = Convert.ToString(ScaleFactor);
        }

        /// <summary>
        /// Pressing Enter in either input box runs the same calculation as the Calculate button.
        /// </summary>
        private void edt_Length_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                calculateCT();
                calculateSF();
            }
        }

        private void edt_Gradient_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                calculateCT();
                calculateSF();
            }
        }

        private void tbc_Window_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
        }

        private void btn_reload_Click(object sender, RoutedEventArgs e)
        {
            readAllSensorData();
        }

        /// <summary>
        /// Runs after the window has closed, including the Close in RestartApplication. The port
        /// choice is saved and, outside demo mode, 0x21 is sent while the port is still open.
        /// </summary>
        private void Window_Closed_1(object sender, EventArgs e)
        {
            SavePortSettings();
            ContinuouslyTimer.Stop();
            if (Skip == false)
            {
                SendData(0x21, 0x00);
            }

            Close();
        }

        /// <summary>
        /// Stops polling and, outside demo mode, sends 0x21 and announces the disconnect before
        /// closing the window.
        /// </summary>
        private void btn_disconnect_Click(object sender, RoutedEventArgs e)
        {
            ContinuouslyTimer.Stop();

            if (Skip == false)
            {
                SendData(0x21, 0x00);

                MessageBox.Show("Bluetooth® communication disconnected", "Bluetooth® disconnected", MessageBoxButton.OK, MessageBoxImage.Information);
            }

            this.Close();
        }

        /// <summary>
        /// Same as btn_disconnect_Click, but without the message box.
        /// </summary>
        private void OnClose_Click(object sender, RoutedEventArgs e)
        {
            ContinuouslyTimer.Stop();

            if (Skip == false)
            {
                SendData(0x21, 0x00);
            }

            this.Close();
        }

        /// <summary>
        /// Saves the eight user settings to an XML file that MenuItem_Open_Click can load. The
        /// values come from sensorParameter, which changes only through sensor replies or a loaded
        /// file, so on-screen edits that have not been read back from the sensor are not in the
        /// file. The file is written only if the dialog is confirmed.
        /// </summary>
        private void MenuItem_Save_Click(object sender, RoutedEventArgs e)
        {
            UserSettings.resolution = sensorParameter.ssi.resolution;
            UserSettings.errorcounter = sensorParameter.ssi.errorcounter;
            UserSettings.errordata = sensorParameter.ssi.errordata;
            UserSettings.coding = sensorParameter.ssi.dataformat.coding;
            UserSettings.nbit = sensorParameter.ssi.dataformat.nbit;
            UserSettings.filter = sensorParameter.ssi.dataformat.filter;
            UserSettings.mode = sensorParameter.ssi.measmode.mode;
            UserSettings.direction = sensorParameter.ssi.measmode.direction;

            XmlSerializer parameterParser = new XmlSerializer(UserSettings.GetType());
            SaveFileDialog _saveFileDialog = new SaveFileDialog();
            _saveFileDialog.FileName = "SSI_Settings"; // Default file name
            _saveFileDialog.DefaultExt = ".xml"; // Default file extension
            _saveFileDialog.Filter = "xml files (*.xml)|*.xml|All files (*.*)|*.*"; // Filter files by extension

            // Show save file dialog box
            Nullable<bool> result = _saveFileDialog.ShowDialog();

            if (result == true)
            {
                // An existing file with the chosen name is overwritten.
                StreamWriter _streamWriter = new StreamWriter(_saveFileDialog.FileName);
                parameterParser.Serialize(_streamWriter, UserSettings);
                _streamWriter.Close();
            }
        }

        private void btn_Bootloader_Click(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Requests the five ADC readouts as text frames whose second character is the address: '?'
        /// is 0x3F position, '}' 0x7D threshold, '~' 0x7E temperature, '[' 0x5B supply voltage and
        /// '{' 0x7B PWM threshold, the cases decoded in Bluetooth_DataReceived. A 20 ms pause
        /// follows each write, and then address 0x0A is read for the threshold multiplier box.
        /// </summary>
        private void btn_readADC_Click(object sender, RoutedEventArgs e)
        {
            if (Skip == false)
            {
                //Position
                BluetoothPort.Write("R?\r");
                Thread.Sleep(20);

                //ThresholdHigh
                BluetoothPort.Write("R}\r");
                Thread.Sleep(20);

                //µC Temperature
                BluetoothPort.Write("R~\r");
                Thread.Sleep(20);

                //VCC
                BluetoothPort.Write("R[\r");
                Thread.Sleep(20);

                //ThresholdPWM
                BluetoothPort.Write("R{\r");
                Thread.Sleep(20);

                //Threshold
                SendData(0x52, 0x0A);
            }
        }

        #endregion MainWindow
    }
}
