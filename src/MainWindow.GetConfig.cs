/*
 * Checks the settings typed into the configuration window and, if every check passes, copies them
 * into a DeviceConfig ready to be written to the device. GetConfig walks the input sections in a
 * fixed order. Each section is checked only when its group box or layout is visible, so control
 * visibility decides both which rules apply and which fields are copied later. The first rule that
 * fails shows a warning box and returns null, so callers must treat null as "nothing to write".
 * The result reuses the window's _DeviceConfig when one exists, and the device type in _Device
 * selects several limits and stored defaults.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.IO.Ports;
using UsbConfig.Model;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using System.Management;
using UsbConfig.Properties;
using System.Net;
using System.Windows.Controls.Primitives;

namespace UsbConfig
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// 获取配置界面上配置的内容
        /// </summary>
        public DeviceConfig GetConfig()
        {
            // The outer try shows any exception not caught further in and returns null, for
            // example Convert.ToInt32 on empty or non-numeric text.
            try
            {
                // The trimmed ID must be exactly 15 ASCII letters or digits. An ID of 14 or 16
                // characters fails, as does one with an inner space or dash.
                if (!Regex.IsMatch(txtID.Text.Trim(), @"^[0-9A-Za-z]{15}$"))
                {
                    _ = MessageBox.Show(string.Format("ID is error"), Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Warning);
                    return null;
                }
                // APN, user name and password are checked only while the mobile network layout is
                // shown. The ">= 28" test means at most 27 characters each, so a 28-character APN
                // is rejected.
                if (layoutAPN.Visibility == Visibility.Visible)
                {
                    if (txtAPN.Text.Trim().Length >= 28)
                    {
                        _ = MessageBox.Show(string.Format(Properties.Resources.l_061 + " {0}", 28), Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Warning);
                        return null;
                    }
                    if (txtAPNName.Text.Trim().Length >= 28)
                    {
                        _ = MessageBox.Show(string.Format(Properties.Resources.l_062 + " {0}", 28), Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Warning);
                        return null;
                    }
                    if (txtAPNPassword.Text.Trim().Length >= 28)
                    {
                        _ = MessageBox.Show(string.Format(Properties.Resources.l_063 + " {0}", 28), Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Warning);
                        return null;
                    }
                }
                // Wi-Fi name and password may each have at most 63 characters after trimming and
                // must not contain '#'. An empty name or password passes these checks.
                if (layoutWiFi.Visibility == Visibility.Visible)
                {
                    if (txtWiFiName.Text.Trim().Length < 0 || txtWiFiName.Text.Trim().Length > 63 || txtWiFiName.Text.Trim().Contains("#"))
                    {
                        _ = MessageBox.Show(Properties.Resources.l_064, Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.None, MessageBoxOptions.ServiceNotification);
                        return null;
                    }
                    if (txtWiFiPassword.Text.Trim().Length < 0 || txtWiFiPassword.Text.Trim().Length > 63 || txtWiFiPassword.Text.Trim().Contains("#"))
                    {
                        _ = MessageBox.Show(Properties.Resources.l_065, Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.None, MessageBoxOptions.ServiceNotification);
                        return null;
                    }
                }

                // Static addressing is checked only when both the DHCP and static layouts are
                // visible. Address, mask and gateway are required. The two DNS entries are
                // optional and are checked only when filled in.
                if (layoutDHCPIP.Visibility == Visibility.Visible && layoutStaticIP.Visibility == Visibility.Visible)
                {
                    string ip = txtStaticIP.Text.Trim();
                    string subnetMask = txtStaticMask.Text.Trim();
                    string gatewayIP = txtStaticGatewayIP.Text.Trim();
                    // 验证IP地址
                    if (string.IsNullOrWhiteSpace(ip) || !System.Text.RegularExpressions.Regex.IsMatch(ip, @"^(?:(?:25[0-5]|2[0-4][0-9]|[01]?[0-9][0-9]?)\.){3}(?:25[0-5]|2[0-4][0-9]|[01]?[0-9][0-9]?)$", System.Text.RegularExpressions.RegexOptions.Compiled))
                    {
                        MessageBox.Show(Properties.Resources.l_141, Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.None, MessageBoxOptions.ServiceNotification);
                        return null;
                    }
                    // 验证子网掩码
                    if (string.IsNullOrWhiteSpace(subnetMask) || !System.Text.RegularExpressions.Regex.IsMatch(subnetMask, @"^(?:(?:255\.){3}255|(?:255\.){2}255\.0|(?:255\.){1}255\.0\.0|255\.0\.0\.0|255\.128\.0\.0|255\.192\.0\.0|255\.224\.0\.0|255\.240\.0\.0|255\.248\.0\.0|255\.252\.0\.0|255\.254\.0\.0|255\.255\.128\.0|255\.255\.192\.0|255\.255\.224\.0|255\.255\.240\.0|255\.255\.248\.0|255\.255\.252\.0|255\.255\.254\.0|255\.255\.255\.128|255\.255\.255\.192|255\.255\.255\.224|255\.255\.255\.240|255\.255\.255\.248|255\.255\.255\.252|255\.255\.255\.254|255\.255\.255\.255)$", System.Text.RegularExpressions.RegexOptions.Compiled))
                    {
                        MessageBox.Show(Properties.Resources.l_142, Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.None, MessageBoxOptions.ServiceNotification);
                        return null;
                    }
                    // 验证网关IP
                    if (string.IsNullOrWhiteSpace(gatewayIP) || !System.Text.RegularExpressions.Regex.IsMatch(gatewayIP, @"^(?:(?:25[0-5]|2[0-4][0-9]|[01]?[0-9][0-9]?)\.){3}(?:25[0-5]|2[0-4][0-9]|[01]?[0-9][0-9]?)$", System.Text.RegularExpressions.RegexOptions.Compiled))
                    {
                        MessageBox.Show(Properties.Resources.l_143, Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.None, MessageBoxOptions.ServiceNotification);
                        return null;
                    }
                    // The static DNS pattern uses the same 0 to 255 octet rule as the address.
                    // Blank entries skip the check entirely.
                    if (!string.IsNullOrEmpty(txtStaticDNS1.Text.Trim()))
                    {
                        if (!Regex.IsMatch(txtStaticDNS1.Text.Trim(), @"^((2[0-4]\d|25[0-5]|[01]?\d\d?)\.){3}(2[0-4]\d|25[0-5]|[01]?\d\d?)$"))
                        {
                            _ = MessageBox.Show(string.Format(Properties.Resources.l_075), Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Warning);
                            return null;
                        }
                    }
                    if (!string.IsNullOrEmpty(txtStaticDNS2.Text.Trim()))
                    {
                        if (!Regex.IsMatch(txtStaticDNS2.Text.Trim(), @"^((2[0-4]\d|25[0-5]|[01]?\d\d?)\.){3}(2[0-4]\d|25[0-5]|[01]?\d\d?)$"))
                        {
                            _ = MessageBox.Show(string.Format(Properties.Resources.l_076), Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Warning);
                            return null;
                        }
                    }
                }

                // The default temperature limit range is -40 to 125 in Celsius. The TT19 and TT20
                // families listed below widen it to -200 to 1400.
                double t1 = -40, t2 = 125;

                if (_Device != null)
                {
                    if (_Device.DType == DeviceType.TT19 || _Device.DType == DeviceType.TT19EX || _Device.DType == DeviceType.TT19SI || _Device.DType == DeviceType.TT19SE || _Device.DType == DeviceType.TT20 || _Device.DType == DeviceType.TT20SI || _Device.DType == DeviceType.TT20SE)
                    {
                        t1 = -200;
                        t2 = 1400;
                    }
                }
                // When the Fahrenheit button is checked, both bounds are converted with F = C ×
                // 1.8 + 32 and rounded to one decimal. So -40..125 becomes -40..257, and
                // -200..1400 becomes -328..2552. The entered limits are then compared in the
                // selected unit.
                if (rbtnTemperatureUnit1.IsChecked == true)
                {
                    t1 = Convert.ToDouble(Math.Round((t1 * 1.8) + 32, 1));
                    t2 = Convert.ToDouble(Math.Round((t2 * 1.8) + 32, 1));
                }
                // First channel: the high and low temperature limits must each lie within [t1,
                // t2], and high must be strictly greater than low. So 30 and 30 fail, while 30 and
                // 2 pass.
                if (gbTempRh.Visibility == Visibility.Visible)
                {
                    if (!(txtHT.Text.Trim().ToDouble() >= t1 && txtHT.Text.Trim().ToDouble() <= t2))
                    {
                        _ = MessageBox.Show(Properties.Resources.l_066 + " [" + t1.ToString() + "-" + t2.ToString() + "]", Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.None, MessageBoxOptions.ServiceNotification);
                        return null;
                    }
                    if (!(txtLT.Text.Trim().ToDouble() >= t1 && txtLT.Text.Trim().ToDouble() <= t2))
                    {
                        _ = MessageBox.Show(Properties.Resources.l_067 + " [" + t1.ToString() + "-" + t2.ToString() + "]", Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.None, MessageBoxOptions.ServiceNotification);
                        return null;
                    }
                    if (txtHT.Text.Trim().ToDouble() <= txtLT.Text.Trim().ToDouble())
                    {
                        _ = MessageBox.Show(Properties.Resources.l_068, Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.None, MessageBoxOptions.ServiceNotification);
                        return null;
                    }
                    // Humidity limits, when shown, must each lie within 0 to 100 with high
                    // strictly above low. For example, 80 and 20 pass, while 50 and 50 fail.
                    if (layoutRH.Visibility == Visibility.Visible)
                    {
                        if (!(txtHH.Text.Trim().ToDouble() >= 0 && txtHH.Text.Trim().ToDouble() <= 100))
                        {
                            _ = MessageBox.Show(Properties.Resources.l_069 + " [0-100]", Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.None, MessageBoxOptions.ServiceNotification);
                            return null;
                        }
                        if (!(txtLH.Text.Trim().ToDouble() >= 0 && txtLH.Text.Trim().ToDouble() <= 100))
                        {

                            _ = MessageBox.Show(Properties.Resources.l_070 + " [0-100]", Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.None, MessageBoxOptions.ServiceNotification);
                            return null;
                        }
                        if (txtHH.Text.Trim().ToDouble() <= txtLH.Text.Trim().ToDouble())
                        {

                            _ = MessageBox.Show(Properties.Resources.l_071, Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.None, MessageBoxOptions.ServiceNotification);
                            return null;
                        }
                    }

                    // The alarm interval must be an integer from 1 to 60. Text that does not parse
                    // throws here, and the outer catch returns null without a message.
                    if (Convert.ToInt32(txtTempRhInterval.Text.Trim()) < 1 || Convert.ToInt32(txtTempRhInterval.Text.Trim()) > 60)
                    {

                        _ = MessageBox.Show(Properties.Resources.l_072 + " [1-60]", Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.None, MessageBoxOptions.ServiceNotification);
                        return null;
                    }
                }
                // The second channel repeats the same rules with its own controls. It shares the
                // t1/t2 range and the same message resources as the first channel.
                if (gbTempRh1.Visibility == Visibility.Visible)
                {
                    if (!(txtHT1.Text.Trim().ToDouble() >= t1 && txtHT1.Text.Trim().ToDouble() <= t2))
                    {
                        _ = MessageBox.Show(Properties.Resources.l_066 + " [" + t1.ToString() + "-" + t2.ToString() + "]", Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.None, MessageBoxOptions.ServiceNotification);
                        return null;
                    }
                    if (!(txtLT1.Text.Trim().ToDouble() >= t1 && txtLT1.Text.Trim().ToDouble() <= t2))
                    {
                        _ = MessageBox.Show(Properties.Resources.l_067 + " [" + t1.ToString() + "-" + t2.ToString() + "]", Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.None, MessageBoxOptions.ServiceNotification);
                        return null;
                    }
                    if (txtHT1.Text.Trim().ToDouble() <= txtLT1.Text.Trim().ToDouble())
                    {
                        _ = MessageBox.Show(Properties.Resources.l_068, Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.None, MessageBoxOptions.ServiceNotification);
                        return null;
                    }
                    if (layoutRH1.Visibility == Visibility.Visible)
                    {
                        if (!(txtHH1.Text.Trim().ToDouble() >= 0 && txtHH1.Text.Trim().ToDouble() <= 100))
                        {
                            _ = MessageBox.Show(Properties.Resources.l_069 + " [0-100]", Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.None, MessageBoxOptions.ServiceNotification);
                            return null;
                        }
                        if (!(txtLH1.Text.Trim().ToDouble() >= 0 && txtLH1.Text.Trim().ToDouble() <= 100))
                        {

                            _ = MessageBox.Show(Properties.Resources.l_070 + " [0-100]", Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.None, MessageBoxOptions.ServiceNotification);
                            return null;
                        }
                        if (txtHH1.Text.Trim().ToDouble() <= txtLH1.Text.Trim().ToDouble())
                        {

                            _ = MessageBox.Show(Properties.Resources.l_071, Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.None, MessageBoxOptions.ServiceNotification);
                            return null;
                        }
                    }

                    if (Convert.ToInt32(txtTempRhInterval1.Text.Trim()) < 1 || Convert.ToInt32(txtTempRhInterval1.Text.Trim()) > 60)
                    {

                        _ = MessageBox.Show(Properties.Resources.l_072 + " [1-60]", Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.None, MessageBoxOptions.ServiceNotification);
                        return null;
                    }
                }

                // Server host and URL length limit: the value must be shorter than 70 characters,
                // or shorter than 39 for WF501, WF501B, WF502 and WF502B. That means at most 69 or
                // 38 characters.
                int networkServerLength = 70;
                if (_Device != null)
                {
                    if (_Device.DType == DeviceType.WF501 || _Device.DType == DeviceType.WF501B || _Device.DType == DeviceType.WF502 || _Device.DType == DeviceType.WF502B)
                    {
                        networkServerLength = 39;
                    }
                }
                // TCP server: the host must be non-blank and under the length limit, and the port
                // must pass the numeric check below.
                if (gTcp.Visibility == Visibility.Visible)
                {
                    if (string.IsNullOrWhiteSpace(txtIP.Text.Trim()))
                    {
                        _ = MessageBox.Show(Properties.Resources.l_145, Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Warning);
                        return null;
                    }
                    if (txtIP.Text.Trim().Length >= networkServerLength)
                    {
                        _ = MessageBox.Show(string.Format(Properties.Resources.l_073 + " {0}", networkServerLength), Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Warning);
                        return null;
                    }
                    // The port text must be at most six digits and then fall within 1 to 65535.
                    // For example, "0", "70000" and empty text show the warning.
                    if (!(Regex.IsMatch(txtPort.Text.Trim(), @"^\d{1,6}$")
                        && Convert.ToInt32(txtPort.Text.Trim()) >= 1 && Convert.ToInt32(txtPort.Text.Trim()) <= 65535))
                    {
                        _ = MessageBox.Show(string.Format(Properties.Resources.l_074 + "[1-" + 65535.ToString() + "]"), Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Warning);
                        return null;
                    }
                }
                // HTTP uses the same blank, length and port rules as TCP. Its length message is
                // built from a literal string instead of a resource.
                if (gHttp.Visibility == Visibility.Visible)
                {
                    if (string.IsNullOrWhiteSpace(txtHttpURL.Text.Trim()))
                    {
                        _ = MessageBox.Show(Properties.Resources.l_146, Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Warning);
                        return null;
                    }
                    if (txtHttpURL.Text.Trim().Length >= networkServerLength)
                    {
                        _ = MessageBox.Show(string.Format("Http url length needs to be less than {0}", networkServerLength), Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Warning);
                        return null;
                    }
                    if (!(Regex.IsMatch(txtHttpPort.Text.Trim(), @"^\d{1,6}$")
                        && Convert.ToInt32(txtHttpPort.Text.Trim()) >= 1 && Convert.ToInt32(txtHttpPort.Text.Trim()) <= 65535))
                    {
                        _ = MessageBox.Show(string.Format(Properties.Resources.l_074 + "[1-" + 65535.ToString() + "]"), Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Warning);
                        return null;
                    }
                }
                // MQTT reuses the TCP host and port rules and the same message resources. Topics,
                // user name and password are not checked before they are copied.
                if (gMqtt.Visibility == Visibility.Visible)
                {
                    if (string.IsNullOrWhiteSpace(txtMqttIP.Text.Trim()))
                    {
                        _ = MessageBox.Show(Properties.Resources.l_145, Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Warning);
                        return null;
                    }
                    if (txtMqttIP.Text.Trim().Length >= networkServerLength)
                    {
                        _ = MessageBox.Show(string.Format(Properties.Resources.l_073 + " {0}", networkServerLength), Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Warning);
                        return null;
                    }
                    if (!(Regex.IsMatch(txtMqttPort.Text.Trim(), @"^\d{1,6}$")
                        && Convert.ToInt32(txtMqttPort.Text.Trim()) >= 1 && Convert.ToInt32(txtMqttPort.Text.Trim()) <= 65535))
                    {
                        _ = MessageBox.Show(string.Format(Properties.Resources.l_074 + "[1-" + 65535.ToString() + "]"), Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Warning);
                        return null;
                    }
                }
                // Custom DNS servers are checked only while the DNS box is ticked. Each entry may
                // be empty, but a filled entry must be a valid dotted quad.
                if (ccbDNS.IsChecked == true)
                {
                    if (!string.IsNullOrEmpty(txtDNS1.Text.Trim()))
                    {
                        if (!Regex.IsMatch(txtDNS1.Text.Trim(), @"^((2[0-4]\d|25[0-5]|[01]?\d\d?)\.){3}(2[0-4]\d|25[0-5]|[01]?\d\d?)$"))
                        {
                            _ = MessageBox.Show(string.Format(Properties.Resources.l_075), Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Warning);
                            return null;
                        }
                    }
                    if (!string.IsNullOrEmpty(txtDNS2.Text.Trim()))
                    {
                        if (!Regex.IsMatch(txtDNS2.Text.Trim(), @"^((2[0-4]\d|25[0-5]|[01]?\d\d?)\.){3}(2[0-4]\d|25[0-5]|[01]?\d\d?)$"))
                        {
                            _ = MessageBox.Show(string.Format(Properties.Resources.l_076), Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Warning);
                            return null;
                        }
                    }

                    if (txtDNS1.Text.Trim() == "0.0.0.0")
                    {
                        _ = MessageBox.Show(Properties.Resources.l_075, Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Warning);
                        return null;
                    }
                    if (txtDNS2.Text.Trim() == "0.0.0.0")
                    {
                        _ = MessageBox.Show(Properties.Resources.l_076, Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Warning);
                        return null;
                    }
                }

                // Calibration offsets are limited to -5..5. In Fahrenheit mode these bounds go
                // through the same 1.8 and +32 conversion as the alarm limits before the
                // comparison.
                double t3 = -5, t4 = 5;

                if (rbtnTemperatureUnit1.IsChecked == true)
                {
                    t3 = Convert.ToDouble(Math.Round((t3 * 1.8) + 32, 1));
                    t4 = Convert.ToDouble(Math.Round((t4 * 1.8) + 32, 1));
                }

                if (gbTempCalibration.Visibility == Visibility.Visible)
                {
                    try
                    {
                        // A '+' sign is removed before parsing so that entries such as "+1.5" are
                        // read as the plain number.
                        var tempCalibration = txtTempCalibration.Text.Trim().Replace("+", "").ToDouble();
                        if (!(tempCalibration >= t3 && tempCalibration <= t4))
                        {
                            _ = MessageBox.Show(string.Format(Properties.Resources.l_077), Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Warning);
                            return null;
                        }
                        if (layoutRHCalibration.Visibility == Visibility.Visible)
                        {
                            // Humidity calibration must be within ±10 in absolute value. For
                            // example, -10 passes and 10.5 fails.
                            if (Math.Abs(txtRHCalibration.Text.Trim().Replace("+", "").ToDouble()) > 10)
                            {
                                _ = MessageBox.Show(string.Format(Properties.Resources.l_077), Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Warning);
                                return null;
                            }
                        }

                    }
                    catch (Exception)
                    {
                        // Any exception while reading or checking the calibration values ends here
                        // with its own warning, not in the silent outer catch.
                        _ = MessageBox.Show(string.Format(Properties.Resources.l_078), Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Warning);
                        return null;
                    }
                }
                // The second channel's calibration uses the same bounds, sign stripping and error
                // handling as the first.
                if (gbTempCalibration1.Visibility == Visibility.Visible)
                {
                    try
                    {
                        var tempCalibration = txtTempCalibration1.Text.Trim().Replace("+", "").ToDouble();
                        if (!(tempCalibration >= t3 && tempCalibration <= t4))
                        {
                            _ = MessageBox.Show(string.Format(Properties.Resources.l_077), Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Warning);
                            return null;
                        }
                        if (layoutRHCalibration1.Visibility == Visibility.Visible)
                        {
                            if (Math.Abs(txtRHCalibration1.Text.Trim().Replace("+", "").ToDouble()) > 10)
                            {
                                _ = MessageBox.Show(string.Format(Properties.Resources.l_077), Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Warning);
                                return null;
                            }
                        }

                    }
                    catch (Exception)
                    {
                        _ = MessageBox.Show(string.Format(Properties.Resources.l_078), Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Warning);
                        return null;
                    }
                }
                // The recording interval comes from the combo box when it is visible, otherwise
                // from the text box. The same choice is repeated wherever the interval is read
                // again below.
                try
                {
                    int reportInterval;

                    if (cbbRecordingInterval.Visibility == Visibility.Visible)
                        reportInterval = Convert.ToInt32(cbbRecordingInterval.SelectedValue.ToString().Trim());
                    else
                        reportInterval = Convert.ToInt32(txtRecordingInterval.Text.ToString().Trim());

                    // TT19 and TT20 family devices accept a recording interval of 5 to 1440. All
                    // other devices, and the case where _Device is null, accept 1 to 60.
                    if (_Device != null && (_Device.DType == DeviceType.TT19 || _Device.DType == DeviceType.TT19SI || _Device.DType == DeviceType.TT19EX || _Device.DType == DeviceType.TT19SE || _Device.DType == DeviceType.TT20 || _Device.DType == DeviceType.TT20SI || _Device.DType == DeviceType.TT20SE))
                    {
                        if (reportInterval < 5 || reportInterval > 1440)
                        {
                            _ = MessageBox.Show(string.Format(Properties.Resources.l_099, "5-1440"), Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Warning);
                            return null;
                        }
                    }
                    else
                    {
                        if (reportInterval < 1 || reportInterval > 60)
                        {
                            _ = MessageBox.Show(string.Format(Properties.Resources.l_099, "1-60"), Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Warning);
                            return null;
                        }
                    }
                }
                catch (Exception)
                {
                }

                // A parse failure in the block above is swallowed and checking continues. The
                // reporting value is the reporting interval divided by the recording interval
                // using integer division. For example, 60 / 5 gives 12 and 7 / 5 gives 1. A
                // reporting interval shorter than the recording interval gives 0 and fails the 1
                // to 1440 rule.
                if (layoutReportingInterval.Visibility == Visibility.Visible)
                {
                    int reportInterval;
                    if (cbbRecordingInterval.Visibility == Visibility.Visible)

                        reportInterval = Convert.ToInt32(cbbReportingInterval.SelectedValue.ToString().Trim()) / Convert.ToInt32(cbbRecordingInterval.SelectedValue.ToString().Trim());
                    else
                        reportInterval = Convert.ToInt32(cbbReportingInterval.SelectedValue.ToString().Trim()) / Convert.ToInt32(txtRecordingInterval.Text.ToString().Trim());
                    if (reportInterval < 1 || reportInterval > 1440)
                    {
                        _ = MessageBox.Show(string.Format(Properties.Resources.l_108, "1-1440"), Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Warning);
                        return null;
                    }
                }
                // An explicitly entered package count must also be an integer from 1 to 1440.
                if (layoutMultiplePackagesCount.Visibility == Visibility.Visible)
                {
                    int mpc = Convert.ToInt32(txtMultiplePackagesCount.Text.Trim());
                    if (mpc < 1 || mpc > 1440)
                    {
                        _ = MessageBox.Show(string.Format(Properties.Resources.l_108, "1-1440"), Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Warning);
                        return null;
                    }
                }


                // Both values stay 0 when flight mode is off, and those zeros are what get stored
                // in the config later.
                double inflight = 0, outflight = 0;

                if (ccbFlight.IsChecked == true)
                {
                    try
                    {
                        // The date parts are joined as "y/mm/d h:m:00" and parsed by
                        // Convert.ToDateTime under the current culture. A missing or invalid part
                        // throws into the catch below, which shows its own warning.
                        var inDateTime = Convert.ToDateTime(cbbInflight_y.Text.Trim() + "/" + cbbInflight_mm.Text.Trim() + "/" + cbbInflight_d.Text.Trim() + " " + cbbInflight_h.Text.Trim() + ":" + cbbInflight_m.Text.Trim() + ":00");
                        var outDateTime = Convert.ToDateTime(cbbOutflight_y.Text.Trim() + "/" + cbbOutflight_mm.Text.Trim() + "/" + cbbOutflight_d.Text.Trim() + " " + cbbOutflight_h.Text.Trim() + ":" + cbbOutflight_m.Text.Trim() + ":00");
                        // inflight is the number of minutes from now until the start time, and
                        // outflight is the number of minutes from start to end. For example, a
                        // start two hours ahead and an end one day after it give 120 and 1440.
                        inflight = ConvertExtension.ToDouble((inDateTime - DateTime.Now).TotalMinutes);
                        outflight = ConvertExtension.ToDouble((outDateTime - inDateTime).TotalMinutes);
                        // A start time already in the past, or an end before the start, gives a
                        // negative value and is rejected here.
                        if (inflight < 0 || outflight < 0)
                        {
                            _ = MessageBox.Show(string.Format(Properties.Resources.l_081), Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Warning);
                            return null;
                        }
                        if (inDateTime > outDateTime)
                        {
                            _ = MessageBox.Show(string.Format(Properties.Resources.l_082), Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Warning);
                            return null;
                        }

                        // Each span must fit within 65535 minutes, which is about 45.5 days. A
                        // start more than that far ahead fails even if the span itself is short.
                        if (inflight > 65535 || outflight > 65535)
                        {
                            _ = MessageBox.Show(string.Format(Properties.Resources.l_083), Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Warning);
                            return null;
                        }
                    }
                    catch (Exception)
                    {

                        _ = MessageBox.Show(string.Format(Properties.Resources.l_084), Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Warning);
                        return null;
                    }
                }
                if (gbLight.Visibility == Visibility.Visible)
                {
                    try
                    {
                        // Light limits must be integers from 0 to 64000, and low may equal high.
                        // Text such as "12.5" throws and shows the range message from the catch.
                        int lowLight = Convert.ToInt32(txtlowLight.Text.Trim()), highLight = Convert.ToInt32(txtHighLight.Text.Trim());
                        if (lowLight < 0 || lowLight > 64000 || highLight < 0 || highLight > 64000)
                        {
                            _ = MessageBox.Show(string.Format(Properties.Resources.l_121, "0-64000"), Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Warning);
                            return null;
                        }
                        if (lowLight > highLight)
                        {
                            _ = MessageBox.Show(string.Format(Properties.Resources.l_123), Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Warning);
                            return null;
                        }

                    }
                    catch (Exception)
                    {
                        _ = MessageBox.Show(string.Format(Properties.Resources.l_121, "0-64000"), Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Warning);
                        return null;
                    }
                }
                if (gbVibration.Visibility == Visibility.Visible)
                {
                    try
                    {
                        // The vibration high limit may be fractional but must lie within 0 to 16.
                        // Unparsable text shows the same range message.
                        double vibration = Convert.ToDouble(txtHighVibration.Text.Trim());
                        if (!(vibration >= 0 && vibration <= 16))
                        {
                            _ = MessageBox.Show(string.Format(Properties.Resources.l_122, "0-16"), Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Warning);
                            return null;
                        }
                    }
                    catch (Exception)
                    {
                        _ = MessageBox.Show(string.Format(Properties.Resources.l_122, "0-16"), Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Warning);
                        return null;
                    }
                }
                // GPS open time is checked only when its text box is visible and its box is
                // ticked. The value must be an integer from 60 to 300.
                if (txtGPSOpenTime.Visibility == Visibility.Visible)
                {
                    try
                    {
                        if (ccbGPSOpenTime.IsChecked == true)
                        {
                            int gpstime = Convert.ToInt32(txtGPSOpenTime.Text.Trim());
                            if (gpstime < 60 || gpstime > 300)
                            {
                                _ = MessageBox.Show(string.Format(Properties.Resources.l_120, "60-300"), Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Warning);
                                return null;
                            }
                        }
                    }
                    catch (Exception)
                    {
                        _ = MessageBox.Show(string.Format(Properties.Resources.l_120, "60-300"), Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Warning);
                        return null;
                    }
                }
                // When _DeviceConfig exists, it is modified in place, so any field this method
                // does not set keeps its earlier value. A new DeviceConfig built from _Device is
                // used only when _DeviceConfig is null.
                DeviceConfig config = _DeviceConfig;                
                if (config == null)
                {
                    config = new DeviceConfig(_Device);
                }
                config.ID = txtID.Text.Trim();
                // The device clock value is the current local time passed through
                // DateTimeUtil.GetTimestamp when the config is built.
                config.DeviceDateTime = DateTimeUtil.GetTimestamp(DateTime.Now);

                if (cbbRecordingInterval.Visibility == Visibility.Visible)
                    config.Interval = Convert.ToInt32(cbbRecordingInterval.SelectedValue.ToString().Trim());
                else
                    config.Interval = Convert.ToInt32(txtRecordingInterval.Text.ToString().Trim());

                // TCP, HTTP and MQTT all write the shared Port field. If more than one group is
                // visible, the last one wins, in the order TCP, HTTP, MQTT.
                if (gTcp.Visibility == Visibility.Visible)
                {
                    config.IP = txtIP.Text.Trim();
                    config.Port = Convert.ToInt32(txtPort.Text.Trim());
                }

                if (gHttp.Visibility == Visibility.Visible)
                {
                    config.HttpUrl = txtHttpURL.Text.Trim();
                    config.Port = Convert.ToInt32(txtHttpPort.Text.Trim());
                }


                if (gMqtt.Visibility == Visibility.Visible)
                {
                    // MQTT also writes the shared IP field, so it replaces any TCP host set above.
                    config.IP = txtMqttIP.Text.Trim();
                    config.Port = Convert.ToInt32(txtMqttPort.Text.Trim());

                    config.MqttPublishTopic = txtMqttPublishTopic.Text.Trim();
                    config.MqttSubscribeTopic = txtMqttSubscribeTopic.Text.Trim();
                    config.MqttUserName = txtMqttUserName.Text.Trim();
                    config.MqttPassword = txtMqttPassword.Text.Trim();
                }
                // ProtocolType stores the combo box index, so changing the order of the combo
                // items changes the stored value.
                config.ProtocolType = cbbProtocolType.SelectedIndex;

                #region Temp/RH alarm
                if (gbTempRh.Visibility == Visibility.Visible)
                {

                    // Each alarm list is replaced by a new one-entry list rather than appended to.
                    // This keeps repeated calls on the reused config from piling up entries.
                    config.TemperatureAlarmList0 = new List<AlarmSetting>();
                    // Temperature limits pass through GetTemperature before storage, while
                    // humidity limits are stored exactly as parsed.
                    config.TemperatureAlarmList0.Add(new AlarmSetting() { L = GetTemperature(txtLT.Text.Trim().ToDouble()), H = GetTemperature(txtHT.Text.Trim().ToDouble()) });
                    if (layoutRH.Visibility == Visibility.Visible)
                    {
                        config.HumidityAlarmList0 = new List<AlarmSetting>();
                        config.HumidityAlarmList0.Add(new AlarmSetting() { L = txtLH.Text.Trim().ToDouble(), H = txtHH.Text.Trim().ToDouble() });
                    }
                    config.AlarmInterval = Convert.ToInt32(txtTempRhInterval.Text.Trim().ToString());

                    

                    // When the buzzer box is ticked, WF503L, WF503B and WF503C store 60 and every
                    // other device stores 65535. An unticked box stores 0.
                    if (_Device.DType == DeviceType.WF503L || _Device.DType == DeviceType.WF503B || _Device.DType == DeviceType.WF503C)
                    {
                        config.BuzzeringTime = ccbBuzzeringTime.IsChecked == true ? 60 : 0;
                    }
                    else
                    {
                        config.BuzzeringTime = ccbBuzzeringTime.IsChecked == true ? 65535 : 0;
                    }
                }
                if (gbTempRh1.Visibility == Visibility.Visible)
                {
                    config.TemperatureAlarmList1 = new List<AlarmSetting>();
                    config.TemperatureAlarmList1.Add(new AlarmSetting() { L = GetTemperature(txtLT1.Text.Trim().ToDouble()), H = GetTemperature(txtHT1.Text.Trim().ToDouble()) });
                    if (layoutRH1.Visibility == Visibility.Visible)
                    {
                        config.HumidityAlarmList1 = new List<AlarmSetting>();
                        config.HumidityAlarmList1.Add(new AlarmSetting() { L = txtLH1.Text.Trim().ToDouble(), H = txtHH1.Text.Trim().ToDouble() });
                    }
                    config.AlarmInterval1 = Convert.ToInt32(txtTempRhInterval1.Text.Trim().ToString());
                }

                #endregion

                #region APN NetWork
                // APN and Wi-Fi values are copied whether or not their layouts are visible, so
                // hidden fields still carry their current text into the config.
                config.APNType = cbbAPNType.SelectedIndex;
                config.APNAuthType = cbbAuthType.SelectedIndex;
                config.APN = txtAPN.Text.Trim();
                config.APNName = txtAPNName.Text.Trim();
                config.APNPassword = txtAPNPassword.Text.Trim();
                #endregion

                #region WiFi NetWork
                config.WiFi = txtWiFiName.Text.Trim();
                config.WiFiPassword = txtWiFiPassword.Text.Trim();

                #endregion

                #region DNS
                // IsEnableDns follows the DNS box here, but static addressing below forces it true
                // and replaces DNS1 and DNS2 with the static entries.
                config.IsEnableDns = ccbDNS.IsChecked == true ? true : false;
                config.DNS1 = txtDNS1.Text.Trim();
                config.DNS2 = txtDNS2.Text.Trim();
                #endregion

                #region IP
                config.DHCPIPType = cbbDHCPIPType.SelectedIndex;

                // The static fields are copied based on the combo index matching DHCPType.Static,
                // not on whether the static layout is visible.
                if (config.DHCPIPType == (int)DHCPType.Static)
                {
                    config.IPAddress = txtStaticIP.Text.Trim();
                    config.SubnetMask = txtStaticMask.Text.Trim();
                    config.GatewayAddress = txtStaticGatewayIP.Text.Trim();
                    config.IsEnableDns = true;
                    config.DNS1 = txtStaticDNS1.Text.Trim();
                    config.DNS2 = txtStaticDNS2.Text.Trim();
                }

                #endregion
                #region 校准值
                if (gbTempCalibration.Visibility == Visibility.Visible)
                {
                    // Calibration temperatures go through GetTemperature like the alarm limits,
                    // while the humidity calibration is stored as parsed.
                    config.TemperatureCalibration = GetTemperature(txtTempCalibration.Text.Trim().ToDouble());
                    if (layoutRHCalibration.Visibility == Visibility.Visible)
                    {
                        config.HumidityCalibration = txtRHCalibration.Text.Trim().ToDouble();
                    }

                }
                if (gbTempCalibration1.Visibility == Visibility.Visible)
                {
                    config.TemperatureCalibration1 = GetTemperature(txtTempCalibration1.Text.Trim().ToDouble());
                    if (layoutRHCalibration1.Visibility == Visibility.Visible)
                    {
                        config.HumidityCalibration1 = txtRHCalibration1.Text.Trim().ToDouble();
                    }

                }
                #endregion


                #region 光阈值
                if (gbLight.Visibility == Visibility.Visible)
                {
                    config.LightAlarmList = new List<AlarmSetting>();
                    config.LightAlarmList.Add(new AlarmSetting() { L = txtlowLight.Text.Trim().ToDouble(), H = txtHighLight.Text.Trim().ToDouble() });
                }
                #endregion


                #region 震动阈值
                if (gbVibration.Visibility == Visibility.Visible)
                {
                    config.VibrationAlarmlist = new List<AlarmSetting>();
                    // Vibration has only a high limit, so L is left at the AlarmSetting default.
                    config.VibrationAlarmlist.Add(new AlarmSetting() { H = txtHighVibration.Text.Trim().ToDouble() });
                }
                #endregion


                #region CO2阈值
                if (gbCO2.Visibility == Visibility.Visible)
                {
                    // CO2 limits are parsed only here, since none of the checks above read the CO2
                    // boxes.
                    config.CO2Alarmlist = new List<AlarmSetting>();
                    config.CO2Alarmlist.Add(new AlarmSetting() { L = txtlowCO2.Text.Trim().ToDouble(), H = txtHighCO2.Text.Trim().ToDouble() });
                }
                #endregion

                #region 运输模式
                config.IsEnableFlight = ccbFlight.IsChecked == true ? true : false;
                // Convert.ToInt32 rounds the minute values to the nearest integer, with ties going
                // to the even number. For example, 119.6 becomes 120 and 120.5 becomes 120.
                config.InFlight = Convert.ToInt32(inflight);
                config.OutFlight = Convert.ToInt32(outflight);
                #endregion

                // WorkingMode, like ProtocolType, stores the combo box index.
                config.WorkingMode = cbbWorkingMode.SelectedIndex;

                #region 按键关机
                config.IsOpenButtonShutdown = rbtnButtonShutdown1.IsChecked == true ? true : false;
                #endregion

                // When the GPS box is ticked, TT19 and TT20 family devices always store 90 and
                // ignore the text box. Other devices store the entered value, and an unticked box
                // stores 0.
                if (_Device.DType == DeviceType.TT19 || _Device.DType == DeviceType.TT19SI || _Device.DType == DeviceType.TT19EX || _Device.DType == DeviceType.TT19SE || _Device.DType == DeviceType.TT20 || _Device.DType == DeviceType.TT20SI || _Device.DType == DeviceType.TT20SE)
                {
                    config.GpsOpenTime = ccbGPSOpenTime.IsChecked == true ? 90 : 0;
                }
                else
                {
                    config.GpsOpenTime = ccbGPSOpenTime.IsChecked == true ? Convert.ToInt32(txtGPSOpenTime.Text.Trim()) : 0;
                }

                // 1 marks the Fahrenheit choice that also drove the limit conversions above, and 0
                // marks any other choice.
                config.TemperatureUnit = rbtnTemperatureUnit1.IsChecked == true ? 1 : 0;


                if (layoutMultiplePackagesCount.Visibility == Visibility.Visible)
                {
                    config.MultiplePackagesCount = Convert.ToInt32(txtMultiplePackagesCount.Text.Trim());
                }

                // If both layouts are visible, this value derived from the reporting interval
                // overwrites the explicit package count set just above.
                if (layoutReportingInterval.Visibility == Visibility.Visible)
                {
                    if (cbbRecordingInterval.Visibility == Visibility.Visible)
                        config.MultiplePackagesCount = Convert.ToInt32(cbbReportingInterval.SelectedValue.ToString().Trim()) / Convert.ToInt32(cbbRecordingInterval.SelectedValue.ToString().Trim());
                    else
                        config.MultiplePackagesCount = Convert.ToInt32(cbbReportingInterval.SelectedValue.ToString().Trim()) / Convert.ToInt32(txtRecordingInterval.Text.ToString().Trim());

                }
                // The returned object is the same instance as _DeviceConfig whenever that field
                // was set.
                return config;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }

            // This line is reached only after an exception was caught in the outer try, since
            // every validation failure has already returned null.
            return null;
        }
    }
}
