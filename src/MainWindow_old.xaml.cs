/*
 * Validates the settings typed into this window and turns them into a DeviceConfig for the
 * connected device. GetConfig walks the form one section at a time, and each group's Visibility
 * decides whether that section is checked and later copied. When an explicit check fails, it shows
 * a warning box and the method ends with null, so the user is told about one problem at a time.
 * The allowed ranges depend on the shared _Device type and on the temperature-unit radio button.
 * Only after every check passes is the result written into the existing _DeviceConfig, or into a
 * new one built from _Device, and returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Media;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using UsbConfig.Model;

namespace UsbConfig
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// 检查配置并进行信息转换
        /// </summary>
        /// <returns></returns>
        public DeviceConfig GetConfig()
        {
            // The outer try covers both validation and assignment. A conversion that throws and is
            // not handled by an inner catch, such as Convert.ToInt32 on non-numeric text, falls
            // through to the empty catch at the end. The caller then receives null with no warning
            // shown, so callers must treat null as "nothing to write" whether or not a message
            // appeared.
            try
            {
                // The trimmed ID must be exactly 15 characters, each an ASCII letter or digit. The
                // ^ and $ anchors reject 14 or 16 characters, and a space or dash anywhere inside
                // also fails. The same trimmed text is stored in config.ID further down.
                if (!Regex.IsMatch(txtID.Text.Trim(), @"^[0-9A-Za-z]{15}$"))
                {
                    // Every warning in this method uses the l_060 resource as the message box
                    // caption.
                    MessageBox.Show(string.Format("ID is error"), Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Warning);
                    return null;
                }

                // The APN fields are only checked while their layout is shown, but the three text
                // boxes are copied into the config further down whether or not the layout is
                // visible.
                if (layoutAPN.Visibility == Visibility.Visible)
                {
                    // The length must stay below 28, so 27 characters is the longest accepted. The
                    // number 28 is appended to the localized message so the user sees the limit.
                    if (txtAPN.Text.Trim().Length >= 28)
                    {
                        MessageBox.Show(string.Format($"{Properties.Resources.l_061} {28}"), Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Warning);
                        return null;
                    }

                    // The APN user name follows the same below-28 rule. Each APN field has its own
                    // message resource, so the warning names the field that failed.
                    if (txtAPNName.Text.Trim().Length >= 28)
                    {
                        MessageBox.Show(string.Format($"{Properties.Resources.l_062} {28}"), Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Warning);
                        return null;
                    }

                    if (txtAPNPassword.Text.Trim().Length >= 28)
                    {
                        MessageBox.Show(string.Format($"{Properties.Resources.l_063} {28}"), Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Warning);
                        return null;
                    }
                }

                // The Wi-Fi name and password each allow at most 63 characters after trimming and
                // may not contain '#'. An empty value passes these checks.
                if (layoutWiFi.Visibility == Visibility.Visible)
                {
                    if (txtWiFiName.Text.Trim().Length < 0
                    || txtWiFiName.Text.Trim().Length > 63
                    || txtWiFiName.Text.Trim().Contains("#"))
                    {
                        MessageBox.Show(Properties.Resources.l_064, Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.None, MessageBoxOptions.ServiceNotification);
                        return null;
                    }

                    if (txtWiFiPassword.Text.Trim().Length < 0
                        || txtWiFiPassword.Text.Trim().Length > 63
                        || txtWiFiPassword.Text.Trim().Contains("#"))
                    {
                        MessageBox.Show(Properties.Resources.l_065, Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.None, MessageBoxOptions.ServiceNotification);
                        return null;
                    }
                }

                //IP地址
                if (layoutDHCPIP.Visibility == Visibility.Visible
                    && layoutStaticIP.Visibility == Visibility.Visible)
                {
                    var deviceIP = txtStaticIP.Text.Trim();
                    var deviceMask = txtStaticMask.Text.Trim();
                    var deviceGatewayIP = txtStaticGatewayIP.Text.Trim();


                    //设备IP
                    if (string.IsNullOrWhiteSpace(deviceIP)
                        || !Regex.IsMatch(deviceIP, @"^(?:(?:25[0-5]|2[0-4][0-9]|[01]?[0-9][0-9]?)\.){3}(?:25[0-5]|2[0-4][0-9]|[01]?[0-9][0-9]?)$", RegexOptions.Compiled))
                    {
                        MessageBox.Show(Properties.Resources.l_141, Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.None, MessageBoxOptions.ServiceNotification);
                        return null;
                    }

                    //子网掩码
                    if (string.IsNullOrWhiteSpace(deviceMask)
                        || !Regex.IsMatch(deviceMask, @"^(?:(?:255\.){3}255|(?:255\.){2}255\.0|(?:255\.){1}255\.0\.0|255\.0\.0\.0|255\.128\.0\.0|255\.192\.0\.0|255\.224\.0\.0|255\.240\.0\.0|255\.248\.0\.0|255\.252\.0\.0|255\.254\.0\.0|255\.255\.128\.0|255\.255\.192\.0|255\.255\.224\.0|255\.255\.240\.0|255\.255\.248\.0|255\.255\.252\.0|255\.255\.254\.0|255\.255\.255\.128|255\.255\.255\.192|255\.255\.255\.224|255\.255\.255\.240|255\.255\.255\.248|255\.255\.255\.252|255\.255\.255\.254|255\.255\.255\.255)$", RegexOptions.Compiled))
                    {
                        MessageBox.Show(Properties.Resources.l_142, Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.None, MessageBoxOptions.ServiceNotification);
                        return null;
                    }

                    //网关IP
                    if (string.IsNullOrWhiteSpace(deviceGatewayIP)
                        || !Regex.IsMatch(deviceGatewayIP, @"^(?:(?:25[0-5]|2[0-4][0-9]|[01]?[0-9][0-9]?)\.){3}(?:25[0-5]|2[0-4][0-9]|[01]?[0-9][0-9]?)$", RegexOptions.Compiled))
                    {
                        MessageBox.Show(Properties.Resources.l_143, Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.None, MessageBoxOptions.ServiceNotification);
                        return null;
                    }

                    //主DNS
                    if (!string.IsNullOrEmpty(txtStaticDNS1.Text.Trim()) && !Regex.IsMatch(txtStaticDNS1.Text.Trim(), "^((2[0-4]\\d|25[0-5]|[01]?\\d\\d?)\\.){3}(2[0-4]\\d|25[0-5]|[01]?\\d\\d?)$"))
                    {
                        // Reached only for non-empty primary DNS text that is not a dotted quad.
                        // An empty box skips the pattern check, so both static DNS servers are
                        // optional.
                        MessageBox.Show(string.Format($"{Properties.Resources.l_075}"), Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Warning);
                        return null;
                    }

                    //次DNS
                    if (!string.IsNullOrEmpty(txtStaticDNS2.Text.Trim()) && !Regex.IsMatch(txtStaticDNS2.Text.Trim(), "^((2[0-4]\\d|25[0-5]|[01]?\\d\\d?)\\.){3}(2[0-4]\\d|25[0-5]|[01]?\\d\\d?)$"))
                    {
                        MessageBox.Show(string.Format($"{Properties.Resources.l_076}"), Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Warning);
                        return null;
                    }
                }

                //温度值
                double min = -40;
                // The default alarm range is -40 to 125. The TT19 family below widens it to -200
                // to 1400. When no device is attached, the defaults apply.
                double max = 125;
                if (_Device != null)
                {
                    if (_Device.DType == DeviceType.TT19
                        || _Device.DType == DeviceType.TT19EX
                        || _Device.DType == DeviceType.TT19SI
                        || _Device.DType == DeviceType.TT19SE)
                    {
                        min = -200;
                        max = 1400;
                    }
                }

                // When the second unit button is checked, the Celsius bounds are converted with F
                // = C × 1.8 + 32 and rounded to one decimal. The default range then becomes -40 to
                // 257 and the TT19 range -328 to 2552, and the entered limits are compared in that
                // unit.
                if (rbtnTemperatureUnit1.IsChecked.GetValueOrDefault())
                {
                    min = Convert.ToDouble(Math.Round(min * 1.8 + 32.0, 1));
                    max = Convert.ToDouble(Math.Round(max * 1.8 + 32.0, 1));
                }

                //温湿度
                if (gbTempRh.Visibility == Visibility.Visible)
                {
                    // The high limit for the first sensor group must lie inside [min, max]
                    // inclusive. The bracketed range in the message shows the bounds after any
                    // unit conversion.
                    if (!(txtHT.Text.Trim().ToDouble() >= min
                        && txtHT.Text.Trim().ToDouble() <= max))
                    {
                        MessageBox.Show($"{Properties.Resources.l_066}" + $" [{min.ToString()}-{max.ToString()}]", Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.None, MessageBoxOptions.ServiceNotification);
                        return null;
                    }
                    if (!(txtLT.Text.Trim().ToDouble() >= min
                        && txtLT.Text.Trim().ToDouble() <= max))
                    {
                        MessageBox.Show($"{Properties.Resources.l_067}" + $" [{min.ToString()}-{max.ToString()}]", Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.None, MessageBoxOptions.ServiceNotification);
                        return null;
                    }
                    // High must be strictly greater than low, so equal limits such as 30 and 30
                    // are rejected.
                    if (txtHT.Text.Trim().ToDouble() <= txtLT.Text.Trim().ToDouble())
                    {
                        MessageBox.Show($"{Properties.Resources.l_068}", Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.None, MessageBoxOptions.ServiceNotification);
                        return null;
                    }

                    // The humidity limits are checked only when the humidity row is visible. Both
                    // must lie in 0 to 100 inclusive, and high must be strictly above low.
                    if (layoutRH.Visibility == Visibility.Visible)
                    {
                        if (!(txtHH.Text.Trim().ToDouble() >= 0
                            && txtHH.Text.Trim().ToDouble() <= 100))
                        {
                            MessageBox.Show($"{Properties.Resources.l_069}" + " [0-100]", Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.None, MessageBoxOptions.ServiceNotification);
                            return null;
                        }
                        if (!(txtLH.Text.Trim().ToDouble() >= 0
                            && txtLH.Text.Trim().ToDouble() <= 100))
                        {
                            MessageBox.Show($"{Properties.Resources.l_070}" + " [0-100]", Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.None, MessageBoxOptions.ServiceNotification);
                            return null;
                        }
                        if (txtHH.Text.Trim().ToDouble() <= txtLH.Text.Trim().ToDouble())
                        {
                            MessageBox.Show($"{Properties.Resources.l_071}", Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.None, MessageBoxOptions.ServiceNotification);
                            return null;
                        }
                    }
                    // The alarm interval must parse as a whole number from 1 to 60. Text such as
                    // 2.5 makes Convert.ToInt32 throw, which reaches the outer catch.
                    if (Convert.ToInt32(txtTempRhInterval.Text.Trim()) < 1
                        || Convert.ToInt32(txtTempRhInterval.Text.Trim()) > 60)
                    {
                        MessageBox.Show($"{Properties.Resources.l_072}" + " [1-60]", Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.None, MessageBoxOptions.ServiceNotification);
                        return null;
                    }
                }
                // The second sensor group repeats the same checks against its own controls. It
                // uses the same min and max and reuses the same message resources as the first
                // group.
                if (gbTempRh1.Visibility == Visibility.Visible)
                {
                    if (!(txtHT1.Text.Trim().ToDouble() >= min
                        && txtHT1.Text.Trim().ToDouble() <= max))
                    {
                        MessageBox.Show($"{Properties.Resources.l_066}" + $" [{min.ToString()}-{max.ToString()}]", Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.None, MessageBoxOptions.ServiceNotification);
                        return null;
                    }
                    if (!(txtLT1.Text.Trim().ToDouble() >= min
                        && txtLT1.Text.Trim().ToDouble() <= max))
                    {
                        MessageBox.Show($"{Properties.Resources.l_067}" + $" [{min.ToString()}-{max.ToString()}]", Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.None, MessageBoxOptions.ServiceNotification);
                        return null;
                    }
                    if (txtHT1.Text.Trim().ToDouble() <= txtLT1.Text.Trim().ToDouble())
                    {
                        MessageBox.Show($"{Properties.Resources.l_068}", Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.None, MessageBoxOptions.ServiceNotification);
                        return null;
                    }

                    if (layoutRH1.Visibility == Visibility.Visible)
                    {
                        if (!(txtHH1.Text.Trim().ToDouble() >= 0
                            && txtHH1.Text.Trim().ToDouble() <= 100))
                        {
                            MessageBox.Show($"{Properties.Resources.l_069}" + " [0-100]", Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.None, MessageBoxOptions.ServiceNotification);
                            return null;
                        }
                        if (!(txtLH1.Text.Trim().ToDouble() >= 0
                            && txtLH1.Text.Trim().ToDouble() <= 100))
                        {
                            MessageBox.Show($"{Properties.Resources.l_070}" + " [0-100]", Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.None, MessageBoxOptions.ServiceNotification);
                            return null;
                        }
                        if (txtHH1.Text.Trim().ToDouble() <= txtLH1.Text.Trim().ToDouble())
                        {
                            MessageBox.Show($"{Properties.Resources.l_071}", Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.None, MessageBoxOptions.ServiceNotification);
                            return null;
                        }
                    }
                    if (Convert.ToInt32(txtTempRhInterval1.Text.Trim()) < 1
                        || Convert.ToInt32(txtTempRhInterval1.Text.Trim()) > 60)
                    {
                        MessageBox.Show($"{Properties.Resources.l_072}" + " [1-60]", Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.None, MessageBoxOptions.ServiceNotification);
                        return null;
                    }
                }

                //TCP地址和端口
                var ltIP = 70;
                // ltIP is the host and URL length limit: 70 by default, lowered to 39 for the
                // WF501 and WF502 models. The check is "length >= ltIP", so up to 69 or 38
                // characters are accepted. The same limit applies to the TCP host, the HTTP URL
                // and the MQTT host.
                if (_Device != null)
                {
                    if (_Device.DType == DeviceType.WF501 ||
                        _Device.DType == DeviceType.WF501B ||
                        _Device.DType == DeviceType.WF502 ||
                        _Device.DType == DeviceType.WF502B)
                    {
                        ltIP = 39;
                    }
                }
                if (gTcp.Visibility == Visibility.Visible)
                {
                    // The host may be any non-blank text under the limit. It is not matched
                    // against an IP pattern, so a domain name is also accepted.
                    if (string.IsNullOrWhiteSpace(txtIP.Text.Trim()))
                    {
                        MessageBox.Show(Properties.Resources.l_145, Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Warning);
                        return null;
                    }
                    if (txtIP.Text.Trim().Length >= ltIP)
                    {
                        MessageBox.Show(string.Format($"{Properties.Resources.l_073} {ltIP}"), Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Warning);
                        return null;
                    }
                    // The port pattern allows at most six digits, which keeps Convert.ToInt32 from
                    // overflowing. The range check then limits the port to 1 to 65535, so 70000
                    // matches the pattern but fails the range.
                    if (!Regex.IsMatch(txtPort.Text.Trim(), @"^\d{0,6}$") || Convert.ToInt32(txtPort.Text.Trim()) < 1 || Convert.ToInt32(txtPort.Text.Trim()) > 65535)
                    {
                        MessageBox.Show(string.Format($"{Properties.Resources.l_074}" + "[1-" + 65535.ToString() + "]"), Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Warning);
                        return null;
                    }
                }

                //do url and port
                if (gHttp.Visibility == Visibility.Visible)
                {
                    // The HTTP section mirrors the TCP one: a non-blank URL, a length below ltIP
                    // and a port from 1 to 65535. Its length warning is a fixed English string
                    // rather than a resource.
                    if (string.IsNullOrWhiteSpace(txtHttpURL.Text.Trim()))
                    {
                        MessageBox.Show(Properties.Resources.l_146, Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Warning);
                        return null;
                    }
                    if (txtHttpURL.Text.Trim().Length >= ltIP)
                    {
                        MessageBox.Show(string.Format($"Http url length needs to be less than {ltIP}"), Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Warning);
                        return null;
                    }
                    if (!Regex.IsMatch(txtHttpPort.Text.Trim(), @"^\d{0,6}$") || Convert.ToInt32(txtHttpPort.Text.Trim()) < 1 || Convert.ToInt32(txtHttpPort.Text.Trim()) > 65535)
                    {
                        MessageBox.Show(string.Format($"{Properties.Resources.l_074}" + "[1-" + 65535.ToString() + "]"), Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Warning);
                        return null;
                    }
                }
                //Mqtt ip and port
                if (gMqtt.Visibility == Visibility.Visible)
                {
                    // The MQTT host and port follow the same rules as TCP and reuse its messages.
                    // The MQTT topics, user name and password are copied later without any check
                    // here.
                    if (string.IsNullOrWhiteSpace(txtMqttIP.Text.Trim()))
                    {
                        MessageBox.Show(Properties.Resources.l_145, Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Warning);
                        return null;
                    }
                    if (txtMqttIP.Text.Trim().Length >= ltIP)
                    {
                        MessageBox.Show(string.Format($"{Properties.Resources.l_073} {ltIP}"), Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Warning);
                        return null;
                    }
                    if (!Regex.IsMatch(txtMqttPort.Text.Trim(), @"^\d{0,6}$") || Convert.ToInt32(txtMqttPort.Text.Trim()) < 1 || Convert.ToInt32(txtMqttPort.Text.Trim()) > 65535)
                    {
                        MessageBox.Show(string.Format($"{Properties.Resources.l_074}" + "[1-" + 65535.ToString() + "]"), Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Warning);
                        return null;
                    }
                }

                //DNS
                if (ccbDNS.IsChecked.GetValueOrDefault())
                {
                    // With custom DNS enabled, each server is optional and must be a dotted quad
                    // when given.
                    if (!string.IsNullOrEmpty(txtDNS1.Text.Trim()) && !Regex.IsMatch(txtDNS1.Text.Trim(), "^((2[0-4]\\d|25[0-5]|[01]?\\d\\d?)\\.){3}(2[0-4]\\d|25[0-5]|[01]?\\d\\d?)$"))
                    {
                        MessageBox.Show(string.Format($"{Properties.Resources.l_075}"), Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Warning);
                        return null;
                    }
                    if (!string.IsNullOrEmpty(txtDNS2.Text.Trim()) && !Regex.IsMatch(txtDNS2.Text.Trim(), "^((2[0-4]\\d|25[0-5]|[01]?\\d\\d?)\\.){3}(2[0-4]\\d|25[0-5]|[01]?\\d\\d?)$"))
                    {
                        MessageBox.Show(string.Format($"{Properties.Resources.l_076}"), Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Warning);
                        return null;
                    }
                    if (txtDNS1.Text.Trim() == "0.0.0.0")
                    {
                        MessageBox.Show(Properties.Resources.l_075, Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Warning);
                        return null;
                    }
                    if (txtDNS2.Text.Trim() == "0.0.0.0")
                    {
                        MessageBox.Show(Properties.Resources.l_076, Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Warning);
                        return null;
                    }
                }

                // The calibration bounds start at -5 to 5 in Celsius.
                double min_Temp = (-5.0);
                double max_Temp = 5.0;
                // The same unit conversion is applied to the calibration bounds, so -5 and 5
                // become 23.0 and 41.0. In that unit, the entered calibration is compared against
                // 23 to 41.
                if (rbtnTemperatureUnit1.IsChecked.GetValueOrDefault())
                {
                    min_Temp = Convert.ToDouble(Math.Round(min_Temp * 1.8 + 32.0, 1));
                    max_Temp = Convert.ToDouble(Math.Round(max_Temp * 1.8 + 32.0, 1));
                }
                //校验值
                if (gbTempCalibration.Visibility == Visibility.Visible)
                {
                    try
                    {
                        // A leading '+' is removed before parsing, so "+1.5" and "1.5" are read
                        // the same way. Any exception thrown in this block shows the l_078 warning
                        // instead of reaching the outer catch.
                        double value = txtTempCalibration.Text.Trim().Replace("+", "").ToDouble();
                        if (!(value >= min_Temp && value <= max_Temp))
                        {
                            MessageBox.Show(string.Format($"{Properties.Resources.l_077}"), Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Warning);
                            return null;
                        }
                        if (layoutRHCalibration.Visibility == Visibility.Visible)
                        {
                            // Humidity calibration is checked by absolute value, so anything from
                            // -10 to 10 inclusive passes, while 10.5 or -11 fails. It shares the
                            // l_077 message with the temperature check.
                            if (Math.Abs(txtRHCalibration.Text.Trim().Replace("+", "").ToDouble()) > 10)
                            {
                                MessageBox.Show(string.Format($"{Properties.Resources.l_077}"), Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Warning);
                                return null;
                            }
                        }
                    }
                    catch (Exception)
                    {
                        MessageBox.Show(string.Format($"{Properties.Resources.l_078}"), Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Warning);
                        return null;
                    }

                }
                // The second calibration group follows the same rules using its own controls.
                if (gbTempCalibration1.Visibility == Visibility.Visible)
                {
                    try
                    {
                        double value = txtTempCalibration1.Text.Trim().Replace("+", "").ToDouble();
                        if (!(value >= min_Temp && value <= max_Temp))
                        {
                            MessageBox.Show(string.Format($"{Properties.Resources.l_077}"), Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Warning);
                            return null;
                        }
                        if (layoutRHCalibration1.Visibility == Visibility.Visible)
                        {
                            if (Math.Abs(txtRHCalibration1.Text.Trim().Replace("+", "").ToDouble()) > 10)
                            {
                                MessageBox.Show(string.Format($"{Properties.Resources.l_077}"), Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Warning);
                                return null;
                            }
                        }
                    }
                    catch (Exception)
                    {
                        MessageBox.Show(string.Format($"{Properties.Resources.l_078}"), Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Warning);
                        return null;
                    }

                }
                //记录间隔
                try
                {
                    // The recording interval comes from the combo box when it is shown, otherwise
                    // from the text box. The same choice of source is repeated when the interval
                    // is stored and when the package count is derived.
                    var ri = 0;
                    if (cbbRecordingInterval.Visibility == Visibility.Visible)
                        ri = Convert.ToInt32(cbbRecordingInterval.SelectedValue.ToString().Trim());
                    else
                        ri = Convert.ToInt32(txtRecordingInterval.Text.ToString().Trim());

                    if (_Device != null)
                    {
                        // TT19 models allow 5 to 1440. Any other model, or no device at all,
                        // allows 1 to 60. The range text is passed to string.Format as its first
                        // format argument for the l_099 resource.
                        if (_Device.DType == DeviceType.TT19
                            || _Device.DType == DeviceType.TT19SI
                            || _Device.DType == DeviceType.TT19EX
                            || _Device.DType == DeviceType.TT19SE)
                        {
                            if (!(ri >= 5 && ri <= 1440))
                            {
                                MessageBox.Show(string.Format(Properties.Resources.l_099, "5-1440"), Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Warning);
                                return null;
                            }
                        }
                        else
                        {
                            if (!(ri >= 1 && ri <= 60))
                            {
                                MessageBox.Show(string.Format(Properties.Resources.l_099, "1-60"), Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Warning);
                                return null;
                            }
                        }
                    }
                    else
                    {
                        if (!(ri >= 1 && ri <= 60))
                        {
                            MessageBox.Show(string.Format(Properties.Resources.l_099, "1-60"), Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Warning);
                            return null;
                        }
                    }
                }
                catch (Exception)
                {
                }

                //多包数量
                if (layoutReportingInterval.Visibility == Visibility.Visible)
                {
                    // The package count is the reporting interval divided by the recording
                    // interval, using integer division. Reporting 60 with recording 5 gives 12,
                    // while reporting 30 with recording 60 gives 0 and is rejected. The result
                    // must be 1 to 1440.
                    var mp = 0;
                    if (cbbRecordingInterval.Visibility == Visibility.Visible)
                        mp = Convert.ToInt32(cbbReportingInterval.SelectedValue.ToString().Trim()) / Convert.ToInt32(cbbRecordingInterval.SelectedValue.ToString().Trim());
                    else
                        mp = Convert.ToInt32(cbbReportingInterval.SelectedValue.ToString().Trim()) / Convert.ToInt32(txtRecordingInterval.Text.ToString().Trim());

                    if (!(mp >= 1
                        && mp <= 1440))
                    {
                        MessageBox.Show(string.Format(Properties.Resources.l_108, "1-1440"), Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Warning);
                        return null;
                    }
                }
                if (layoutMultiplePackagesCount.Visibility == Visibility.Visible)
                {
                    // When the package count is entered directly, the typed number must be 1 to
                    // 1440.
                    var mp = Convert.ToInt32(txtMultiplePackagesCount.Text.Trim());
                    if (!(mp >= 1
                        && mp <= 1440))
                    {
                        MessageBox.Show(string.Format(Properties.Resources.l_108, "1-1440"), Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Warning);
                        return null;
                    }
                }

                // These are minute offsets for flight mode. They stay 0 when flight mode is
                // unchecked and are stored that way.
                double InFlight = 0;
                double OutFlight = 0;
                //飞行模式
                if (ccbFlight.IsChecked.GetValueOrDefault())
                {
                    try
                    {
                        // Each date is assembled as "year/month/day hour:minute:00" from the combo
                        // boxes and parsed by Convert.ToDateTime using the current culture. A
                        // parse failure lands in the catch below and shows l_084.
                        DateTime Inflight = Convert.ToDateTime(cbbInflight_y.Text.Trim() + "/" + cbbInflight_mm.Text.Trim() + "/" + cbbInflight_d.Text.Trim() + " " + cbbInflight_h.Text.Trim() + ":" + cbbInflight_m.Text.Trim() + ":00");
                        DateTime Outflight = Convert.ToDateTime(cbbOutflight_y.Text.Trim() + "/" + cbbOutflight_mm.Text.Trim() + "/" + cbbOutflight_d.Text.Trim() + " " + cbbOutflight_h.Text.Trim() + ":" + cbbOutflight_m.Text.Trim() + ":00");
                        // InFlight is the number of minutes from now until entry, and OutFlight
                        // the number of minutes from entry until exit. An entry two hours ahead
                        // with an exit three hours after that gives 120 and 180. An entry time
                        // already in the past gives a negative value and is rejected.
                        InFlight = (Inflight - DateTime.Now).TotalMinutes.ToDouble();
                        OutFlight = (Outflight - Inflight).TotalMinutes.ToDouble();
                        if (InFlight < 0 || OutFlight < 0)
                        {
                            MessageBox.Show(string.Format($"{Properties.Resources.l_081}"), Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Warning);
                            return null;
                        }
                        if (Inflight > Outflight)
                        {
                            MessageBox.Show(string.Format($"{Properties.Resources.l_082}"), Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Warning);
                            return null;
                        }
                        // Both offsets must be at most 65535 minutes, which is roughly 45.5 days.
                        if (InFlight > 65535 || OutFlight > 65535)
                        {
                            MessageBox.Show(string.Format($"{Properties.Resources.l_083}"), Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Warning);
                            return null;
                        }
                    }
                    catch (Exception)
                    {
                        MessageBox.Show(string.Format($"{Properties.Resources.l_084}"), Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Warning);
                        return null;
                    }
                }
                if (gbLight.Visibility == Visibility.Visible)
                {

                    try
                    {
                        // The light thresholds must be whole numbers. A decimal such as 10.5 makes
                        // Convert.ToInt32 throw and shows the same range message. Both must be 0
                        // to 64000, and low may equal high but not exceed it.
                        int min_Light_ = Convert.ToInt32(txtlowLight.Text.Trim());
                        int max_Light_ = Convert.ToInt32(txtHighLight.Text.Trim());
                        if (min_Light_ < 0 || min_Light_ > (64000)||max_Light_ < 0 || max_Light_ > (64000))
                        {
                            MessageBox.Show(string.Format(Properties.Resources.l_121, "0-64000"), Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Warning);
                            return null;
                        }
                        if (min_Light_ > max_Light_)
                        {
                            MessageBox.Show(string.Format($"{Properties.Resources.l_123}"), Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Warning);
                            return null;
                        }
                    }
                    catch (Exception)
                    {
                        MessageBox.Show(string.Format(Properties.Resources.l_121, "0-64000"), Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Warning);
                        return null;
                    }
                }


                if (gbVibration.Visibility == Visibility.Visible)
                {
                    try
                    {
                        // Only a high vibration threshold exists. It is a double in 0 to 16
                        // inclusive, and text that cannot be converted shows the same range
                        // message.
                        double max_v = Convert.ToDouble(txtHighVibration.Text.Trim());
                        if (!(max_v >= 0 && max_v <= 16))
                        {
                            MessageBox.Show(string.Format(Properties.Resources.l_122, "0-16"), Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Warning);
                            return null;
                        }
                    }
                    catch (Exception)
                    {
                        MessageBox.Show(string.Format(Properties.Resources.l_122, "0-16"), Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Warning);
                        return null;
                    }
                }
                if (txtGPSOpenTime.Visibility == Visibility.Visible)
                {
                    try
                    {
                        // The GPS open time is checked only when its text box is shown and its
                        // check box is ticked, and it must then be 60 to 300 inclusive.
                        if (ccbGPSOpenTime.IsChecked.GetValueOrDefault())
                        {
                            int GPSOpenTime = Convert.ToInt32(txtGPSOpenTime.Text.Trim());
                            if (GPSOpenTime < 60 || GPSOpenTime > 300)
                            {
                                MessageBox.Show(string.Format(Properties.Resources.l_120, "60-300"), Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Warning);
                                return null;
                            }
                        }
                    }
                    catch (Exception)
                    {
                        MessageBox.Show(string.Format(Properties.Resources.l_120, "60-300"), Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Warning);
                        return null;
                    }
                }

                // All validation is complete at this point. An existing _DeviceConfig is updated
                // in place, so any field not assigned below keeps the value it already held, for
                // example an alarm list whose group is hidden. Only when no config exists is a new
                // DeviceConfig built from _Device.
                var config = _DeviceConfig ?? new DeviceConfig(_Device);

                config.ID = txtID.Text.Trim();
                // The device clock value is the current local time passed through
                // DateTimeUtil.GetTimestamp.
                config.DeviceDateTime = DateTimeUtil.GetTimestamp(DateTime.Now);
                if (cbbRecordingInterval.Visibility == Visibility.Visible)
                    config.Interval = Convert.ToInt32(cbbRecordingInterval.SelectedValue.ToString().Trim());
                else
                    config.Interval = Convert.ToInt32(txtRecordingInterval.Text.ToString().Trim());


                // TCP, HTTP and MQTT all write Port, and TCP and MQTT both write IP. If more than
                // one of these groups is visible, the later assignment wins: MQTT over HTTP over
                // TCP for Port, and MQTT over TCP for IP.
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
                    config.IP = txtMqttIP.Text.Trim();
                    config.Port = Convert.ToInt32(txtMqttPort.Text.Trim());
                    config.MqttPublishTopic = txtMqttPublishTopic.Text.Trim();
                    config.MqttSubscribeTopic = txtMqttSubscribeTopic.Text.Trim();
                    config.MqttUserName = txtMqttUserName.Text.Trim();
                    config.MqttPassword = txtMqttPassword.Text.Trim();
                }
                // The protocol, APN type, auth type, DHCP type and working mode are stored as
                // combo-box indices. The item order in each combo therefore defines the values
                // that are stored.
                config.ProtocolType = cbbProtocolType.SelectedIndex;

                // Each alarm list is replaced with a new one-element list holding L and H.
                // Temperatures go through GetTemperature, while humidity values are stored as
                // typed.
                if (gbTempRh.Visibility == Visibility.Visible)
                {
                    config.TemperatureAlarmList0 = new List<Model.AlarmSetting>();
                    config.TemperatureAlarmList0.Add(
                        new Model.AlarmSetting()
                        {
                            L = GetTemperature(txtLT.Text.Trim().ToDouble()),
                            H = GetTemperature(txtHT.Text.Trim().ToDouble())
                        });
                    if (layoutRH.Visibility == Visibility.Visible)
                    {
                        config.HumidityAlarmList0 = new List<Model.AlarmSetting>();
                        config.HumidityAlarmList0.Add(
                            new Model.AlarmSetting()
                            {
                                L = txtLH.Text.Trim().ToDouble(),
                                H = txtHH.Text.Trim().ToDouble()
                            });
                    }
                    config.AlarmInterval = Convert.ToInt32(txtTempRhInterval.Text.Trim().ToString());

                    // When the buzzer box is ticked, the buzzer time is 60 for WF503L, WF503B and
                    // WF503C and 65535 for any other model. An unticked box gives 0.
                    if (_Device.DType == DeviceType.WF503L
                        || _Device.DType == DeviceType.WF503B
                        || _Device.DType == DeviceType.WF503C)
                        config.BuzzeringTime = ccbBuzzeringTime.IsChecked.GetValueOrDefault() ? 60 : 0;
                    else
                        config.BuzzeringTime = ccbBuzzeringTime.IsChecked.GetValueOrDefault() ? 65535 : 0;
                }
                // The second group writes its own lists and AlarmInterval1, and no buzzer value is
                // written for it.
                if (gbTempRh1.Visibility == Visibility.Visible)
                {
                    config.TemperatureAlarmList1 = new List<Model.AlarmSetting>();
                    config.TemperatureAlarmList1.Add(
                        new Model.AlarmSetting()
                        {
                            L = GetTemperature(txtLT1.Text.Trim().ToDouble()),
                            H = GetTemperature(txtHT1.Text.Trim().ToDouble())
                        });
                    if (layoutRH1.Visibility == Visibility.Visible)
                    {
                        config.HumidityAlarmList1 = new List<Model.AlarmSetting>();
                        config.HumidityAlarmList1.Add(
                            new Model.AlarmSetting()
                            {
                                L = txtLH1.Text.Trim().ToDouble(),
                                H = txtHH1.Text.Trim().ToDouble()
                            });
                    }

                    config.AlarmInterval1 = Convert.ToInt32(txtTempRhInterval1.Text.Trim().ToString());
                }

                config.APNType = cbbAPNType.SelectedIndex;
                config.APNAuthType = cbbAuthType.SelectedIndex;
                config.APN = txtAPN.Text.Trim();
                config.APNName = txtAPNName.Text.Trim();
                config.APNPassword = txtAPNPassword.Text.Trim();

                // The Wi-Fi fields, like the APN fields above, are copied whether or not their
                // layout is visible.
                config.WiFi = txtWiFiName.Text.Trim();
                config.WiFiPassword = txtWiFiPassword.Text.Trim();

                //开启DNS
                config.IsEnableDns = ccbDNS.IsChecked.GetValueOrDefault() ? true : false;
                // The DNS text is stored even when custom DNS is unchecked, and IsEnableDns
                // records the check box state alongside it.
                config.DNS1 = txtDNS1.Text.Trim();
                config.DNS2 = txtDNS2.Text.Trim();

                //固定IP
                config.DHCPIPType = cbbDHCPIPType.SelectedIndex;
                // Index 1 of the DHCP combo selects static addressing. The static IP, mask and
                // gateway are stored, and the static DNS pair overwrites DNS1 and DNS2 with
                // IsEnableDns forced to true, regardless of the DNS check box.
                if (config.DHCPIPType == 1)
                {
                    config.IPAddress = txtStaticIP.Text.Trim();
                    config.SubnetMask = txtStaticMask.Text.Trim();
                    config.GatewayAddress = txtStaticGatewayIP.Text.Trim();
                    config.IsEnableDns = true;
                    config.DNS1 = txtStaticDNS1.Text.Trim();
                    config.DNS2 = txtStaticDNS2.Text.Trim();
                }

                // Calibration offsets follow the same split as the alarms: temperature goes
                // through GetTemperature and humidity is stored as typed.
                if (gbTempCalibration.Visibility == Visibility.Visible)
                {
                    config.TemperatureCalibration = GetTemperature(txtTempCalibration.Text.Trim().ToDouble());
                    if (layoutRHCalibration.Visibility == Visibility.Visible)
                        config.HumidityCalibration = txtRHCalibration.Text.Trim().ToDouble();
                }
                if (gbTempCalibration1.Visibility == Visibility.Visible)
                {
                    config.TemperatureCalibration1 = GetTemperature(txtTempCalibration1.Text.Trim().ToDouble());
                    if (layoutRHCalibration1.Visibility == Visibility.Visible)
                        config.HumidityCalibration1 = txtRHCalibration1.Text.Trim().ToDouble();
                }
                // The light limits are stored as doubles, although they were validated as integers
                // above.
                if (gbLight.Visibility == Visibility.Visible)
                {
                    config.LightAlarmList = new List<AlarmSetting>();
                    config.LightAlarmList.Add(new Model.AlarmSetting()
                    {
                        L = txtlowLight.Text.Trim().ToDouble(),
                        H = txtHighLight.Text.Trim().ToDouble()
                    });
                }


                if (gbVibration.Visibility == Visibility.Visible)
                {
                    config.VibrationAlarmlist = new List<AlarmSetting>();
                    config.VibrationAlarmlist.Add(new Model.AlarmSetting()
                    {
                        H = txtHighVibration.Text.Trim().ToDouble()
                    });
                }

                if (gbCO2.Visibility == Visibility.Visible)
                {
                    config.CO2Alarmlist = new List<AlarmSetting>();
                    config.CO2Alarmlist.Add(new Model.AlarmSetting()
                    {
                        L = txtlowCO2.Text.Trim().ToDouble(),
                        H = txtHighCO2.Text.Trim().ToDouble()
                    }); 
                }

                // The flight offsets were computed only when flight mode was ticked.
                // Convert.ToInt32 on a double rounds to the nearest integer, with ties going to
                // even, so 120.6 minutes is stored as 121.
                config.IsEnableFlight = ccbFlight.IsChecked.GetValueOrDefault() ? true : false;
                config.InFlight = Convert.ToInt32(InFlight);
                config.OutFlight = Convert.ToInt32(OutFlight);
                config.WorkingMode = cbbWorkingMode.SelectedIndex;
                // Button shutdown and the temperature unit are stored from the radio buttons: the
                // buttons ending in 1 map to true and to 1 respectively.
                config.IsOpenButtonShutdown = rbtnButtonShutdown1.IsChecked.GetValueOrDefault() ? true : false;
              
                // TT19 models store a fixed 90 when GPS is ticked and ignore the text box. Other
                // models store the validated 60 to 300 text value, or 0 when the box is unticked.
                if (_Device.DType == DeviceType.TT19 || _Device.DType == DeviceType.TT19SI || _Device.DType == DeviceType.TT19EX || _Device.DType == DeviceType.TT19SE)
                {
                    //长时间开启：90s
                    config.GpsOpenTime = ccbGPSOpenTime.IsChecked.GetValueOrDefault() ? 90 : 0;
                }
                else
                {
                    config.GpsOpenTime = ccbGPSOpenTime.IsChecked.GetValueOrDefault() ? Convert.ToInt32(txtGPSOpenTime.Text.Trim()) : 0;
                }
                config.TemperatureUnit = rbtnTemperatureUnit1.IsChecked.GetValueOrDefault() ? 1 : 0;

                // If both package layouts are visible, the count derived from the reporting
                // interval is assigned afterwards and overwrites the typed count.
                if (layoutMultiplePackagesCount.Visibility == Visibility.Visible)
                    config.MultiplePackagesCount = Convert.ToInt32(txtMultiplePackagesCount.Text.Trim());
                if (layoutReportingInterval.Visibility == Visibility.Visible)
                {
                    if (cbbRecordingInterval.Visibility == Visibility.Visible)
                        config.MultiplePackagesCount = Convert.ToInt32(cbbReportingInterval.SelectedValue.ToString().Trim()) / Convert.ToInt32(cbbRecordingInterval.SelectedValue.ToString().Trim());
                    else
                        config.MultiplePackagesCount = Convert.ToInt32(cbbReportingInterval.SelectedValue.ToString().Trim()) / Convert.ToInt32(txtRecordingInterval.Text.ToString().Trim());
                }
                // This return is reached only after every visible section passed its checks and
                // every conversion above succeeded.
                return config;
            }
            catch (Exception)
            {
            }
            // Returned after the outer catch has absorbed an exception, and no message is shown on
            // this path.
            return null;
        }

    }
}
