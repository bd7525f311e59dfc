/*
 * Copies a DeviceConfig read from the logger into the window's controls so the user can edit it.
 * In template mode only the ID and auto-add box are set before the shared settings. Otherwise the
 * hardware, CCID, IMEI, ID and device clock are set, and the method stops there if the settings
 * grid is disabled. Most remaining sections are filled only when their group or layout is already
 * visible, so those visibilities must be set for the device type before the call. The config is
 * kept in _DeviceConfig only when every step completes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Windows;
using System.Windows.Threading;
using UsbConfig.Model;

namespace UsbConfig
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindow : Window
    {

        /// <summary>
        /// Two modes: a template load (isLoadingTemplate true) skips the read-only identity fields
        /// and always goes on to the shared settings, while a device load shows them and may stop
        /// after the clock. Any exception thrown while filling ends the method where it occurs,
        /// leaving earlier controls already updated and _DeviceConfig unchanged, and shows its
        /// message.
        /// </summary>
        public void ShowConfig(DeviceConfig config, bool isLoadingTemplate = false)
        {
            try
            {
                // Save is enabled first, so it stays enabled even on the early return or when a
                // later step throws.
                this.btnSave.IsEnabled = true;
                if (isLoadingTemplate)
                {
                    // A template carries no single ID, so the two IdRange elements are joined into
                    // the ID box, and auto-add is checked to go with that range.
                    this.txtID.Text = config.IdRange[0] + config.IdRange[1];
                    this.ccbAutoAdd.IsChecked = true;
                }
                else
                {
                    this.labHardware.Text = config.Hardware;
                    if (!string.IsNullOrWhiteSpace(config.CCID))
                    {
                        // Hidden rather than Collapsed keeps the row's layout space, so the rows
                        // below do not shift when a device has no CCID or IMEI.
                        layoutCCID.Visibility = Visibility.Visible;
                        this.labCCID.Content = config.CCID;
                    }
                    else
                    {
                        layoutCCID.Visibility = Visibility.Hidden;
                    }

                    if (!string.IsNullOrWhiteSpace(config.IMEI))
                    {
                        layoutIMEI.Visibility = Visibility.Visible;
                        this.labIMEI.Content = config.IMEI;
                    }
                    else
                    {
                        layoutIMEI.Visibility = Visibility.Hidden;
                    }
                    this.txtID.Text = config.ID;
                    this.txtDeviceDateTime.Text = DateTimeUtil.GetDateTime(config.DeviceDateTime).ToString(TimeFormat);
                    // With the settings grid disabled only the identity and clock fields are
                    // shown, and returning here also skips storing the config in _DeviceConfig.
                    if (!this.gDeviceConfig.IsEnabled)
                    {
                        return;
                    }
                }
                // Celsius is selected by default and Fahrenheit only when the unit group is
                // visible and TemperatureUnit is 1, so a hidden group always leaves Celsius
                // checked.
                this.rbtnTemperatureUnit0.IsChecked = true;

                if (this.gbTemperatureUnit.Visibility == Visibility.Visible)
                {
                    if (config.TemperatureUnit == 1)
                    {
                        rbtnTemperatureUnit1.IsChecked = true;
                    }
                }

                string[] intervalItems;

                // TT19 and TT20 variants offer only the five fixed recording steps, while every
                // other type offers 1 to 60. The same list is reused later to snap the reporting
                // interval.
                if (config.DType == DeviceType.TT19 || config.DType == DeviceType.TT19EX || config.DType == DeviceType.TT19SI || config.DType == DeviceType.TT19SE || config.DType == DeviceType.TT20 || config.DType == DeviceType.TT20SI || config.DType == DeviceType.TT20SE)
                {
                    intervalItems = new string[] { "5", "10", "15", "30", "60" };
                }
                else
                {
                    var interval = new List<string>();
                    for (int i = 0; i < 60; i++)
                    {
                        interval.Add((i + 1).ToString());
                    }
                    intervalItems = interval.ToArray();
                }
                // The device interval is rounded up to the first list entry that is not smaller
                // than it. Example for a TT19: Interval 12 is greater than 5 and 10, so 15 is
                // chosen. Interval 90 exceeds every entry, so the loop never breaks and the
                // default of 5 stays. For other types, 0 or below becomes 1.
                int recordingInterval = 5;
                for (int i = 0; i < intervalItems.Length; i++)
                {
                    if (config.Interval <= Convert.ToInt32(intervalItems[i]))
                    {
                        recordingInterval = Convert.ToInt32(intervalItems[i]);
                        break;
                    }
                }
                // The combo box gets the snapped value and drives SetReportingInterval. The
                // free-text box instead shows the device's raw interval unrounded, though the
                // snapped value is still used below for the reporting interval.
                if (this.cbbRecordingInterval.Visibility == Visibility.Visible)
                {
                    this.cbbRecordingInterval.SelectedValue = recordingInterval.ToString();
                    SetReportingInterval(recordingInterval);
                }
                else
                {
                    this.txtRecordingInterval.Text = config.Interval.ToString();
                }

                // All protocol groups are collapsed first so exactly one of the TCP, HTTP or MQTT
                // panels ends up visible. The protocol selector itself becomes visible again only
                // for WF503 devices.
                this.gbProtocolType.Visibility = Visibility.Collapsed;
                this.gTcp.Visibility = Visibility.Collapsed;
                this.gHttp.Visibility = Visibility.Collapsed;
                this.gMqtt.Visibility = Visibility.Collapsed;
                if (config.DType == DeviceType.WF503L || config.DType == DeviceType.WF503B || config.DType == DeviceType.WF503C)
                {
                    this.gbProtocolType.Visibility = Visibility.Visible;
                    this.cbbProtocolType.ItemsSource = new string[] { "UDP", "TCP", "HTTP" };

                    // For WF503 devices ProtocolType indexes the UDP/TCP/HTTP list directly: 2
                    // shows the HTTP URL panel, and any other value shows the IP and port panel.
                    this.cbbProtocolType.SelectedIndex = config.ProtocolType;
                    if (config.ProtocolType == 2)
                    {
                        this.gHttp.Visibility = Visibility.Visible;
                        this.txtHttpURL.Text = config.HttpUrl;
                        this.txtHttpPort.Text = config.Port.ToString();
                    }
                    else
                    {
                        this.gTcp.Visibility = Visibility.Visible;
                        this.txtIP.Text = config.IP;
                        this.txtPort.Text = config.Port.ToString();
                    }

                }
                else if (config.DType == DeviceType.TT18 || config.DType == DeviceType.TT18_2G_S || config.DType == DeviceType.TT18_4G_T || config.DType == DeviceType.TT19 || config.DType == DeviceType.TT19EX || config.DType == DeviceType.TT19SE || config.DType == DeviceType.TT19SI || config.DType == DeviceType.TT20 || config.DType == DeviceType.TT20SE || config.DType == DeviceType.TT20SI)
                {
                    // For TT18, TT19 and TT20 variants the hardware string, checked
                    // case-insensitively, picks the panel. A string containing HTTP shows the URL
                    // fields, otherwise one containing MQTT shows the broker, topic and login
                    // fields, and otherwise ProtocolType indexes UDP/TCP. HTTP is tested first, so
                    // a string holding both words gets the HTTP panel.
                    if (config.Hardware.ToUpper().Contains("HTTP"))
                    {
                        this.cbbProtocolType.ItemsSource = new string[] { "UDP", "TCP", "HTTP", "MQTT" };

                        this.cbbProtocolType.SelectedIndex = 2;
                        this.gHttp.Visibility = Visibility.Visible;
                        this.txtHttpURL.Text = config.HttpUrl;
                        this.txtHttpPort.Text = config.Port.ToString();
                    }
                    else if (config.Hardware.ToUpper().Contains("MQTT"))
                    {
                        this.cbbProtocolType.ItemsSource = new string[] { "UDP", "TCP", "HTTP", "MQTT" };

                        this.cbbProtocolType.SelectedIndex = 3;
                        this.gMqtt.Visibility = Visibility.Visible;
                        this.txtMqttIP.Text = config.IP;
                        this.txtMqttPort.Text = config.Port.ToString();
                        this.txtMqttPublishTopic.Text = config.MqttPublishTopic;
                        this.txtMqttSubscribeTopic.Text = config.MqttSubscribeTopic;
                        this.txtMqttUserName.Text = config.MqttUserName;
                        this.txtMqttPassword.Text = config.MqttPassword;
                    }
                    else
                    {
                        this.cbbProtocolType.ItemsSource = new string[] { "UDP", "TCP" };
                        this.cbbProtocolType.SelectedIndex = config.ProtocolType;
                        this.gTcp.Visibility = Visibility.Visible;
                        this.txtIP.Text = config.IP;
                        this.txtPort.Text = config.Port.ToString();
                    }
                }
                else
                {
                    this.cbbProtocolType.ItemsSource = new string[] { "UDP", "TCP" };
                    this.cbbProtocolType.SelectedIndex = config.ProtocolType;
                    this.gTcp.Visibility = Visibility.Visible;
                    this.txtIP.Text = config.IP;
                    this.txtPort.Text = config.Port.ToString();
                }
                // APN type and authentication type are set by index, so the device values must
                // fall within those combo boxes' item ranges.
                if (this.layoutAPN.Visibility == Visibility.Visible)
                {
                    this.cbbAPNType.SelectedIndex = config.APNType;
                    this.cbbAuthType.SelectedIndex = config.APNAuthType;
                    this.txtAPN.Text = config.APN;
                    this.txtAPNName.Text = config.APNName;
                    this.txtAPNPassword.Text = config.APNPassword;

                    this.ccbDNS.IsChecked = config.IsEnableDns;
                    this.txtDNS1.Text = config.DNS1;
                    this.txtDNS2.Text = config.DNS2;
                    // The DNS text boxes are editable only while custom DNS is enabled, matching
                    // the check box state just set.
                    if (config.IsEnableDns)
                    {
                        this.txtDNS1.IsEnabled = true;
                        this.txtDNS2.IsEnabled = true;
                    }
                    else
                    {
                        this.txtDNS1.IsEnabled = false;
                        this.txtDNS2.IsEnabled = false;
                    }
                }
                if (this.layoutWiFi.Visibility == Visibility.Visible)
                {
                    this.txtWiFiName.Text = config.WiFi;
                    this.txtWiFiPassword.Text = config.WiFiPassword;
                }

                if (this.layoutDHCPIP.Visibility == Visibility.Visible)
                {
                    // Static address fields are filled only when DHCPIPType is 1. Any other value
                    // leaves whatever those boxes already held. They share DNS1 and DNS2 with the
                    // APN section.
                    this.cbbDHCPIPType.SelectedIndex = config.DHCPIPType;
                    if (config.DHCPIPType == 1)
                    {
                        this.txtStaticIP.Text = config.IPAddress;
                        this.txtStaticMask.Text = config.SubnetMask;
                        this.txtStaticGatewayIP.Text = config.GatewayAddress;
                        this.txtStaticDNS1.Text = config.DNS1;
                        this.txtStaticDNS2.Text = config.DNS2;
                    }
                }
                if (this.gbTempCalibration.Visibility == Visibility.Visible)
                {
                    // Calibration temperatures pass through SetTemperature before display, while
                    // humidity calibration is shown as stored.
                    this.txtTempCalibration.Text = SetTemperature(config.TemperatureCalibration).ToString();
                    this.txtRHCalibration.Text = config.HumidityCalibration.ToString();
                }
                if (this.gbTempCalibration1.Visibility == Visibility.Visible)
                {
                    this.txtTempCalibration1.Text = SetTemperature(config.TemperatureCalibration1).ToString();
                    this.txtRHCalibration1.Text = config.HumidityCalibration1.ToString();
                }
                if (this.layoutFlight.Visibility == Visibility.Visible)
                {
                    this.ccbFlight.IsChecked = config.IsEnableFlight;
                    // The flight time selectors are enabled only when flight mode is on. When it
                    // is off they keep their previous selections but are disabled.
                    if (config.IsEnableFlight)
                    {
                        this.layoutInflight.IsEnabled = true;
                        this.layoutOutflight.IsEnabled = true;

                        // InFlight is a minute offset from now, split into year, month, day, hour
                        // and minute combo indexes. The year index is the year minus 2018, and
                        // month and day are one-based, hence the minus one. Example: at 10:00 with
                        // InFlight 30, the hour index is 10 and the minute index is 30. A zero
                        // InFlight leaves the in-flight selectors untouched.
                        if (config.InFlight > 0)
                        {
                            var dj = DateTime.Now.AddMinutes(config.InFlight);
                            this.cbbInflight_y.SelectedIndex = dj.Year - 2018;
                            this.cbbInflight_mm.SelectedIndex = dj.Month - 1;
                            this.cbbInflight_d.SelectedIndex = dj.Day - 1;
                            this.cbbInflight_h.SelectedIndex = dj.Hour - 0;
                            this.cbbInflight_m.SelectedIndex = dj.Minute - 0;
                        }
                        if (config.OutFlight >= 0)
                        {
                            // The out-flight time is measured from the in-flight time. At 10:00
                            // with InFlight 30 and OutFlight 90, 120 minutes are added, giving
                            // hour index 12 and minute index 0. Because OutFlight of 0 still
                            // passes the test, out-flight then equals in-flight.
                            var dt = DateTime.Now.AddMinutes(config.InFlight + config.OutFlight);
                            this.cbbOutflight_y.SelectedIndex = dt.Year - 2018;
                            this.cbbOutflight_mm.SelectedIndex = dt.Month - 1;
                            this.cbbOutflight_d.SelectedIndex = dt.Day - 1;
                            this.cbbOutflight_h.SelectedIndex = dt.Hour - 0;
                            this.cbbOutflight_m.SelectedIndex = dt.Minute - 0;
                        }
                    }
                    else
                    {
                        this.layoutInflight.IsEnabled = false;
                        this.layoutOutflight.IsEnabled = false;
                    }

                }
                // Working mode is set unconditionally by index, whatever the visibility of its
                // control.
                this.cbbWorkingMode.SelectedIndex = config.WorkingMode;

                if (this.layoutShutdown.Visibility == Visibility.Visible)
                {
                    // The first radio button means button shutdown is allowed and the second means
                    // it is not, so exactly one is always checked when the layout is visible.
                    if (config.IsOpenButtonShutdown)
                    {
                        rbtnButtonShutdown1.IsChecked = true;
                    }
                    else
                    {
                        rbtnButtonShutdown2.IsChecked = true;
                    }
                }
                if (this.layoutReportingInterval.Visibility == Visibility.Visible)
                {
                    // Reporting interval is the package count times the snapped recording
                    // interval, rounded up through the same list. Example: 3 packages at 10
                    // minutes gives 30, which is kept. If the product exceeds every entry, as with
                    // 5 × 15 = 75 on a TT19, no entry matches and the raw product is assigned as
                    // the selected value.
                    int reportingInterval = config.MultiplePackagesCount * recordingInterval;
                    for (int i = 0; i < intervalItems.Length; i++)
                    {
                        if (reportingInterval <= Convert.ToInt32(intervalItems[i]))
                        {
                            reportingInterval = Convert.ToInt32(intervalItems[i]);
                            break;
                        }
                    }
                    this.cbbReportingInterval.SelectedValue = reportingInterval.ToString();

                }
                if (this.layoutMultiplePackagesCount.Visibility == Visibility.Visible)
                {
                    this.txtMultiplePackagesCount.Text = config.MultiplePackagesCount.ToString();
                }

                if (this.gbTempRh.Visibility == Visibility.Visible)
                {
                    // Each alarm section shows only the first element of its list, and a null or
                    // empty list leaves the high and low boxes as they were.
                    if (config.TemperatureAlarmList0 != null && config.TemperatureAlarmList0.Count() > 0)
                    {
                        var tAlarm = config.TemperatureAlarmList0[0];
                        // Temperature limits go through SetTemperature like the calibration
                        // values, while humidity limits are shown unchanged.
                        this.txtHT.Text = SetTemperature(tAlarm.H).ToString();
                        this.txtLT.Text = SetTemperature(tAlarm.L).ToString();
                    }
                    if (config.HumidityAlarmList0 != null && config.HumidityAlarmList0.Count() > 0)
                    {
                        var hAlarm = config.HumidityAlarmList0[0];
                        this.txtHH.Text = hAlarm.H.ToString();
                        this.txtLH.Text = hAlarm.L.ToString();
                    }
                    this.txtTempRhInterval.Text = config.AlarmInterval.ToString();
                    // The device stores a buzzer duration, but only whether it is above zero is
                    // shown, so editing through this check box alone cannot keep a specific
                    // duration.
                    if (config.BuzzeringTime > 0)
                    {
                        this.ccbBuzzeringTime.IsChecked = true;
                    }
                    else
                    {
                        this.ccbBuzzeringTime.IsChecked = false;
                    }
                }
                if (this.gbTempRh1.Visibility == Visibility.Visible)
                {
                    if (config.TemperatureAlarmList1 != null && config.TemperatureAlarmList1.Count() > 0)
                    {
                        var tAlarm = config.TemperatureAlarmList1[0];
                        this.txtHT1.Text = SetTemperature(tAlarm.H).ToString();
                        this.txtLT1.Text = SetTemperature(tAlarm.L).ToString();
                    }
                    if (config.HumidityAlarmList1 != null && config.HumidityAlarmList1.Count() > 0)
                    {
                        var hAlarm = config.HumidityAlarmList1[0];
                        this.txtHH1.Text = hAlarm.H.ToString();
                        this.txtLH1.Text = hAlarm.L.ToString();
                    }
                    this.txtTempRhInterval1.Text = config.AlarmInterval1.ToString();
                }
                if (this.gbLight.Visibility == Visibility.Visible)
                {
                    if (config.LightAlarmList != null && config.LightAlarmList.Count() > 0)
                    {
                        var hAlarm = config.LightAlarmList[0];
                        this.txtHighLight.Text = hAlarm.H.ToString();
                        this.txtlowLight.Text = hAlarm.L.ToString();
                    }
                }
                if (this.gbVibration.Visibility == Visibility.Visible)
                {
                    if (config.VibrationAlarmlist != null && config.VibrationAlarmlist.Count() > 0)
                    {
                        // Vibration alarms have only a high limit, so any low value in the list is
                        // not shown.
                        var hAlarm = config.VibrationAlarmlist[0];
                        this.txtHighVibration.Text = hAlarm.H.ToString();
                    }
                }
                if (this.gbCO2.Visibility == Visibility.Visible)
                {
                    if (config.CO2Alarmlist != null && config.CO2Alarmlist.Count() > 0)
                    {
                        var co2Alarm = config.CO2Alarmlist[0];
                        this.txtHighCO2.Text = co2Alarm.H.ToString();
                        this.txtlowCO2.Text = co2Alarm.L.ToString();
                    }
                }
                // Unit labels and calibration range hints are reset to Celsius on every call. They
                // switch to Fahrenheit under the same condition as the radio buttons above, so
                // labels and selection stay in step.
                labHT.Content = "℃";
                labLT.Content = "℃";
                labHT1.Content = "℃";
                labLT1.Content = "℃";
                labTempCalibration.Content = "℃      [-5 ~ 5]℃";
                labTempCalibration1.Content = "℃      [-5 ~ 5]℃";
                if (this.gbTemperatureUnit.Visibility == Visibility.Visible)
                {
                    if (config.TemperatureUnit == 1)
                    {
                        labHT.Content = "℉";
                        labLT.Content = "℉";
                        labHT1.Content = "℉";
                        labLT1.Content = "℉";
                        labTempCalibration.Content = "℉      [23 ~ 41]℉";
                        labTempCalibration1.Content = "℉      [23 ~ 41]℉";
                    }
                }

                if (this.gbGps.Visibility == Visibility.Visible)
                {
                    // A GPS open time of zero or less unchecks the box and leaves the previous
                    // number in the text field.
                    if (config.GpsOpenTime > 0)
                    {
                        this.ccbGPSOpenTime.IsChecked = true;
                        this.txtGPSOpenTime.Text = config.GpsOpenTime.ToString();
                    }
                    else
                    {
                        this.ccbGPSOpenTime.IsChecked = false;
                    }
                }
                // Assigned last, so _DeviceConfig refers to a config only after every visible
                // section was filled without an exception.
                this._DeviceConfig = config;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }
    }
}
