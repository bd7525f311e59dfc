/*
 * Fills the device configuration window from a DeviceConfig, which is either read from a device or
 * loaded as a template. ShowConfig first sets the identity fields, or for a template only the ID
 * and the auto-add box. It then fills each settings section only when that section's group is
 * already Visible, so group visibility must be set for the device type before it is called. The
 * protocol panels depend on the _Device field's type and on the config's Hardware text. The config
 * is stored in _DeviceConfig only after every control is filled; any exception is shown in a
 * message box instead.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using UsbConfig.Model;
using System.Net.Sockets;

namespace UsbConfig
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindow : Window
    {
        public void ShowConfig(DeviceConfig config, bool isLoadingTemplate = false)
        {
            try
            {
                // The Save button is enabled before anything else, so it stays enabled even when a
                // later step throws or the method returns early.
                btnSave.IsEnabled = true;

                if (isLoadingTemplate)
                {
                    // Template path: the first two IdRange entries are joined into the ID box, so
                    // IdRange must hold at least two items. Hardware, CCID, IMEI and device time
                    // are left untouched.
                    this.txtID.Text = config.IdRange[0] + config.IdRange[1];
                    this.ccbAutoAdd.IsChecked = true;
                }
                else
                {
                    labHardware.Text = config.Hardware;
                    if (!string.IsNullOrWhiteSpace(config.CCID))
                    {
                        layoutCCID.Visibility = Visibility.Visible;
                        labCCID.Content = config.CCID;
                    }
                    else
                    {
                        layoutCCID.Visibility = Visibility.Hidden;
                    }
                    if (!string.IsNullOrWhiteSpace(config.IMEI))
                    {
                        layoutIMEI.Visibility = Visibility.Visible;
                        labIMEI.Content = config.IMEI;
                    }
                    else
                    {
                        layoutIMEI.Visibility = Visibility.Hidden;
                    }
                    this.txtID.Text = config.ID;
                    this.txtDeviceDateTime.Text = DateTimeUtil.GetDateTime(config.DeviceDateTime).ToString(TimeFormat);
                    // When the config group is disabled, only the identity fields are shown. The
                    // method then returns without storing the config in _DeviceConfig. The
                    // template path never takes this exit.
                    if (!this.gDeviceConfig.IsEnabled) return;
                }

                // The radio is reset to unit 0 on every call so that a Fahrenheit choice from an
                // earlier config does not carry over. It switches to unit 1 only when the unit
                // group is shown.
                rbtnTemperatureUnit0.IsChecked = true;
                if (this.gbTemperatureUnit.Visibility == Visibility.Visible &&
                      config.TemperatureUnit == 1)
                    rbtnTemperatureUnit1.IsChecked = true;

                string[] timeIntervalArr = null;
                // The TT19 family offers only the fixed choices 5, 10, 15, 30 and 60. Every other
                // type gets the values 1 through 60.
                if (config.DType == DeviceType.TT19 || config.DType == DeviceType.TT19EX || config.DType == DeviceType.TT19SI || config.DType == DeviceType.TT19SE)
                {
                    timeIntervalArr = new string[] { "5", "10", "15", "30", "60" };
                }
                else
                {
                    List<string> timeIntervalList = new List<string>();
                    for (int i = 0; i < 60; i++)
                    {
                        timeIntervalList.Add((i + 1).ToString());
                    }
                    timeIntervalArr = timeIntervalList.ToArray();
                }

                // Interval is rounded up to the first allowed value that is not smaller than it.
                // On TT19, 20 becomes 30 and 0 becomes 5; on other types, 0 becomes 1. A value
                // above the largest choice, such as 90, matches nothing and keeps the default 5.
                int dataInterval = 5;
                for (int i = 0; i < timeIntervalArr.Length; i++)
                {
                    if (config.Interval <= Convert.ToInt32(timeIntervalArr[i]))
                    {
                        dataInterval = Convert.ToInt32(timeIntervalArr[i]);
                        break;
                    }
                }

                // The combo box receives the rounded value, which is also passed to
                // SetReportingInterval. The plain text box shows the raw Interval instead.
                if (this.cbbRecordingInterval.Visibility == Visibility.Visible)
                {
                    this.cbbRecordingInterval.SelectedValue = dataInterval.ToString();
                    SetReportingInterval(dataInterval);
                }
                else
                {
                    this.txtRecordingInterval.Text = config.Interval.ToString();
                }

                // All protocol panels are collapsed first, so only the panel chosen below ends up
                // visible.
                gbProtocolType.Visibility = Visibility.Collapsed;
                gTcp.Visibility = Visibility.Collapsed;
                gHttp.Visibility = Visibility.Collapsed;
                gMqtt.Visibility = Visibility.Collapsed;

                // This selects by _Device.DType, not config.DType, so _Device must already be set
                // when ShowConfig is called.
                if (_Device.DType == DeviceType.WF503L || _Device.DType == DeviceType.WF503B || _Device.DType == DeviceType.WF503C)
                {
                    gbProtocolType.Visibility = Visibility.Visible;

                    this.cbbProtocolType.ItemsSource = new string[] { "UDP", "TCP", "HTTP" };
                    // ProtocolType is used directly as the list index: 0 is UDP, 1 is TCP, 2 is
                    // HTTP. Only 2 shows the HTTP panel; any other value shows the IP/port panel.
                    // Both panels show the same config.Port.
                    cbbProtocolType.SelectedIndex = config.ProtocolType;

                    if (config.ProtocolType == 2)
                    {
                        gHttp.Visibility = Visibility.Visible;
                        this.txtHttpURL.Text = config.HttpUrl;
                        this.txtHttpPort.Text = config.Port.ToString();
                    }
                    else
                    {
                        gTcp.Visibility = Visibility.Visible;
                        this.txtIP.Text = config.IP;
                        this.txtPort.Text = config.Port.ToString();
                    }
                }
                else if (_Device.DType == DeviceType.TT18 || _Device.DType == DeviceType.TT18_2G_S || _Device.DType == DeviceType.TT18_4G_T
                    || _Device.DType == DeviceType.TT19 || _Device.DType == DeviceType.TT19EX
                    || _Device.DType == DeviceType.TT19SE || _Device.DType == DeviceType.TT19SI)
                {
                    // For the TT18 and TT19 families, the protocol comes from the Hardware text
                    // rather than ProtocolType. The check ignores case, and HTTP is tested before
                    // MQTT. Hardware must not be null here, even on the template path.
                    if (config.Hardware.ToUpper().Contains("HTTP"))
                    {
                        this.cbbProtocolType.ItemsSource = new string[] { "UDP", "TCP", "HTTP", "MQTT" };
                        cbbProtocolType.SelectedIndex = 2;
                        gHttp.Visibility = Visibility.Visible;
                        this.txtHttpURL.Text = config.HttpUrl;
                        this.txtHttpPort.Text = config.Port.ToString();
                    }
                    else if (config.Hardware.ToUpper().Contains("MQTT"))
                    {
                        this.cbbProtocolType.ItemsSource = new string[] { "UDP", "TCP", "HTTP", "MQTT" };
                        cbbProtocolType.SelectedIndex = 3;
                        gMqtt.Visibility = Visibility.Visible;
                        this.txtMqttIP.Text = config.IP;
                        this.txtMqttPort.Text = config.Port.ToString();
                        // The MQTT panel reuses config.IP and config.Port as the broker address,
                        // alongside its topic and login fields.
                        this.txtMqttPublishTopic.Text = config.MqttPublishTopic;
                        this.txtMqttSubscribeTopic.Text = config.MqttSubscribeTopic;
                        this.txtMqttUserName.Text = config.MqttUserName;
                        this.txtMqttPassword.Text = config.MqttPassword;
                    }
                    else
                    {
                        // Hardware without HTTP or MQTT gets only UDP and TCP, indexed by
                        // ProtocolType as on other devices.
                        this.cbbProtocolType.ItemsSource = new string[] { "UDP", "TCP" };
                        cbbProtocolType.SelectedIndex = config.ProtocolType;
                        gTcp.Visibility = Visibility.Visible;
                        this.txtIP.Text = config.IP;
                        this.txtPort.Text = config.Port.ToString();
                    }
                }
                else
                {
                    this.cbbProtocolType.ItemsSource = new string[] { "UDP", "TCP" };
                    cbbProtocolType.SelectedIndex = config.ProtocolType;
                    gTcp.Visibility = Visibility.Visible;
                    this.txtIP.Text = config.IP;
                    this.txtPort.Text = config.Port.ToString();
                }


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

                    // The DNS boxes are editable only while DNS is enabled. Their text is filled
                    // either way, so it is preserved when the box is ticked later.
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
                    this.cbbDHCPIPType.SelectedIndex = config.DHCPIPType;

                    // The static address fields are filled only for DHCP type 1. They share DNS1
                    // and DNS2 with the APN section. Otherwise the boxes keep their earlier text.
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
                    // The temperature offset goes through SetTemperature, as the temperature alarm
                    // thresholds do below. The humidity offset is shown as stored.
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
                    ccbFlight.IsChecked = config.IsEnableFlight;

                    if (config.IsEnableFlight)
                    {
                        layoutInflight.IsEnabled = true;
                        layoutOutflight.IsEnabled = true;
                        #region 表上为分钟,转换为表面年月日开始时间
                        // InFlight is a count of minutes from now. It becomes an absolute date
                        // spread over the picker boxes: the year index counts from 2018, month and
                        // day are zero-based, and hour and minute are used directly. For example,
                        // at 10:00 an InFlight of 90 selects 11:30.
                        if (config.InFlight > 0)
                        {
                            DateTime dt = DateTime.Now.AddMinutes(config.InFlight);
                            this.cbbInflight_y.SelectedIndex = dt.Year - 2018;
                            this.cbbInflight_mm.SelectedIndex = dt.Month - 1;
                            this.cbbInflight_d.SelectedIndex = dt.Day - 1;
                            this.cbbInflight_h.SelectedIndex = dt.Hour;
                            this.cbbInflight_m.SelectedIndex = dt.Minute;
                        }
                        // OutFlight counts from the end of InFlight. With InFlight 90 and
                        // OutFlight 60 at 10:00, the out time is 12:30. An OutFlight of 0 gives
                        // the same time as the in time. A non-positive InFlight leaves the in
                        // pickers as they were.
                        if (config.OutFlight >= 0)
                        {
                            DateTime dt = DateTime.Now.AddMinutes(config.InFlight + config.OutFlight);
                            this.cbbOutflight_y.SelectedIndex = dt.Year - 2018;
                            this.cbbOutflight_mm.SelectedIndex = dt.Month - 1;
                            this.cbbOutflight_d.SelectedIndex = dt.Day - 1;
                            this.cbbOutflight_h.SelectedIndex = dt.Hour;
                            this.cbbOutflight_m.SelectedIndex = dt.Minute;
                        }
                        #endregion
                    }
                    else
                    {
                        layoutInflight.IsEnabled = false;
                        layoutOutflight.IsEnabled = false;
                    }
                }

                // The working mode is set whatever the visibility, unlike the sections around it.
                this.cbbWorkingMode.SelectedIndex = config.WorkingMode;

                if (this.layoutShutdown.Visibility == Visibility.Visible)
                {
                    // Exactly one of the two radio buttons is checked: the first when button
                    // shutdown is open, the second otherwise.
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
                    // The reporting interval is MultiplePackagesCount times the rounded recording
                    // interval. It is then rounded up within the same choice list. On a TT19, 3
                    // packages at 10 give 30, and 4 at 10 give 40, which becomes 60. A product
                    // above the largest choice is kept unrounded.
                    int reportTime = config.MultiplePackagesCount * dataInterval;
                    for (int i = 0; i < timeIntervalArr.Length; i++)
                    {
                        if (reportTime <= Convert.ToInt32(timeIntervalArr[i]))
                        {
                            reportTime = Convert.ToInt32(timeIntervalArr[i]);
                            break;
                        }
                    }
                    this.cbbReportingInterval.SelectedValue = reportTime.ToString();
                }
                if (this.layoutMultiplePackagesCount.Visibility == Visibility.Visible)
                {
                    this.txtMultiplePackagesCount.Text = config.MultiplePackagesCount.ToString();
                }

                if (this.gbTempRh.Visibility == Visibility.Visible)
                {
                    // Only the first alarm entry of each list is shown. A null or empty list
                    // leaves the boxes with their earlier text.
                    if (config.TemperatureAlarmList0 != null && config.TemperatureAlarmList0.Count() > 0)
                    {
                        AlarmSetting alarmSetting = config.TemperatureAlarmList0[0];
                        this.txtHT.Text = SetTemperature(alarmSetting.H).ToString();
                        this.txtLT.Text = SetTemperature(alarmSetting.L).ToString();
                    }
                    if (config.HumidityAlarmList0 != null && config.HumidityAlarmList0.Count() > 0)
                    {
                        AlarmSetting alarmSetting = config.HumidityAlarmList0[0];
                        this.txtHH.Text = alarmSetting.H.ToString();
                        this.txtLH.Text = alarmSetting.L.ToString();
                    }
                    this.txtTempRhInterval.Text = config.AlarmInterval.ToString();

                    // Only whether BuzzeringTime is positive is shown; its actual value is not put
                    // in any control.
                    if (config.BuzzeringTime > 0)
                    {
                        ccbBuzzeringTime.IsChecked = true;
                    }
                    else
                    {
                        ccbBuzzeringTime.IsChecked = false;
                    }
                }

                // The second channel mirrors the first channel's alarms and interval but has no
                // buzzer setting.
                if (this.gbTempRh1.Visibility == Visibility.Visible)
                {
                    if (config.TemperatureAlarmList1 != null && config.TemperatureAlarmList1.Count() > 0)
                    {
                        AlarmSetting alarmSetting = config.TemperatureAlarmList1[0];
                        this.txtHT1.Text = SetTemperature(alarmSetting.H).ToString();
                        this.txtLT1.Text = SetTemperature(alarmSetting.L).ToString();
                    }
                    if (config.HumidityAlarmList1 != null && config.HumidityAlarmList1.Count() > 0)
                    {
                        AlarmSetting alarmSetting = config.HumidityAlarmList1[0];
                        this.txtHH1.Text = alarmSetting.H.ToString();
                        this.txtLH1.Text = alarmSetting.L.ToString();
                    }
                    this.txtTempRhInterval1.Text = config.AlarmInterval1.ToString();
                }

                if (this.gbLight.Visibility == Visibility.Visible)
                {
                    if (config.LightAlarmList != null && config.LightAlarmList.Count() > 0)
                    {
                        AlarmSetting alarmSetting = config.LightAlarmList[0];
                        this.txtHighLight.Text = alarmSetting.H.ToString();
                        this.txtlowLight.Text = alarmSetting.L.ToString();
                    }
                }

                // Vibration has only a high threshold to show.
                if (this.gbVibration.Visibility == Visibility.Visible)
                {
                    if (config.VibrationAlarmlist != null && config.VibrationAlarmlist.Count() > 0)
                    {
                        AlarmSetting alarmSetting = config.VibrationAlarmlist[0];
                        this.txtHighVibration.Text = alarmSetting.H.ToString();
                    }
                }

                if (this.gbCO2.Visibility == Visibility.Visible)
                {
                    if (config.CO2Alarmlist != null && config.CO2Alarmlist.Count() > 0)
                    {
                        AlarmSetting alarmSetting = config.CO2Alarmlist[0];
                        this.txtHighCO2.Text = alarmSetting.H.ToString();
                        this.txtlowCO2.Text = alarmSetting.L.ToString();
                    }
                }

                // The unit labels are reset to Celsius on every call. The test below matches the
                // one used for the unit radio, so the labels always agree with the selected unit.
                // The calibration range of -5 to 5 °C corresponds to 23 to 41 °F.
                labHT.Content = "℃";
                labLT.Content = "℃";
                labHT1.Content = "℃";
                labLT1.Content = "℃";
                labTempCalibration.Content = "℃      [-5 ~ 5]℃";
                labTempCalibration1.Content = "℃      [-5 ~ 5]℃";
                if (this.gbTemperatureUnit.Visibility == Visibility.Visible &&
                     config.TemperatureUnit == 1)
                {
                    labHT.Content = "℉";
                    labLT.Content = "℉";
                    labHT1.Content = "℉";
                    labLT1.Content = "℉";
                    labTempCalibration.Content = "℉      [23 ~ 41]℉";
                    labTempCalibration1.Content = "℉      [23 ~ 41]℉";
                }

                if (this.gbGps.Visibility == Visibility.Visible)
                {
                    // A positive GPS open time ticks the box and shows the value. Zero or less
                    // only clears the tick, so the text box keeps whatever it held before.
                    if (config.GpsOpenTime > 0)
                    {
                        ccbGPSOpenTime.IsChecked = true;
                        txtGPSOpenTime.Text = config.GpsOpenTime.ToString();
                    }
                    else
                    {
                        ccbGPSOpenTime.IsChecked = false;
                    }
                }

                // The config is stored last, so _DeviceConfig changes only when every earlier step
                // succeeds. After an exception it still holds the previous config.
                this._DeviceConfig = config;
            }
            catch (Exception ex)
            {
                // Only the exception message is shown. Controls filled before the failure keep
                // their new values, so the window may show a mix of old and new settings.
                MessageBox.Show(ex.Message);
            }
        }
    }
}
