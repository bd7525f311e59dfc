/*
 * Rebuilds the configuration form for one connected device model. It first resets the shared
 * fields to blank or default values and fills the fixed choice lists. It then hides every
 * model-specific group, and finally reveals only the groups that the given device type uses. For
 * the TT19 and TT20 families, the parsed firmware version decides whether the recording interval
 * is picked from a list next to a reporting interval, or typed in next to a packages count. Any
 * exception raised while laying out the form is caught inside the method, so the caller never sees
 * one.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices.ComTypes;
using System.Threading;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Xml.Serialization;
using TZONE.USBLibrary;
using UsbConfig.Model;
using UsbConfig.Properties;
using UsbConfig.WpfControls;

namespace UsbConfig
{
    /// <summary>
    /// MainWindow.xaml 的互動邏輯
    /// </summary>
    public partial class MainWindow : System.Windows.Window
    {
        /// <summary>
        /// firmwareVersion may be omitted. A null or unparsable value leaves the version at 1.0,
        /// which is below the 1.7 threshold, so the TT19 and TT20 branches fall back to the
        /// typed-interval layout. For example, "1.7.2" compares at or above 1.7 and gets the list
        /// layout, while "1.6" gets the text box layout.
        /// </summary>
        public void SetControls(DeviceType deviceType, string firmwareVersion = null)
        {
            try {
                // This is the fallback that stays in force whenever the parse below throws.
                Version version = new Version("1.0");
                try {
                    // Version needs two to four dot-separated numeric parts. A bare "2" or a null
                    // string throws, and the empty catch keeps 1.0.
                    version = new Version(firmwareVersion);
                } catch (Exception) {
                }

                // Nothing in this method turns Save back on, so it is disabled on return for every
                // device type.
                this.btnSave.IsEnabled = false;
                // Unknown returns right after disabling Save and leaves every other control as the
                // previous layout had it.
                if (deviceType == DeviceType.Unknown)
                {
                    return;
                }

                // Only factory mode can edit the ID and see the auto-add box and the temperature
                // configuration button. Hidden rather than Collapsed keeps their space in the
                // layout.
                if (!IsFactory)
                {
                    this.txtID.IsEnabled = false;
                    this.ccbAutoAdd.Visibility = Visibility.Hidden;
                    this.btnConfigTemp.Visibility = Visibility.Hidden;
                }
                else
                {
                    this.txtID.IsEnabled = true;
                    this.ccbAutoAdd.Visibility = Visibility.Visible;
                    this.btnConfigTemp.Visibility = Visibility.Visible;
                }
                // The ID is cleared in both modes, so a value from a previously connected device
                // never carries over.
                this.txtID.Text = "";

                this.txtDeviceDateTime.Text = "";
                // The device clock box is shown read-only here.
                this.txtDeviceDateTime.IsEnabled = false;

                this.txtIP.Text = "";
                this.txtPort.Text = "";

                // The TT20 family carries temperature only: it is laid out as the TT19 family
                // without the humidity rows.
                bool isTT20 = deviceType == DeviceType.TT20 || deviceType == DeviceType.TT20SI || deviceType == DeviceType.TT20SE;
                // The TT19 and TT20 families offer only the fixed recording intervals 5, 10, 15,
                // 30 and 60. Every other model gets each whole value from 1 to 60.
                if (deviceType == DeviceType.TT19 || deviceType == DeviceType.TT19EX || deviceType == DeviceType.TT19SI || deviceType == DeviceType.TT19SE || isTT20)
                {
                    // SelectedIndex 1 below picks "10" from this fixed list.
                    this.cbbRecordingInterval.ItemsSource = new string[] { "5", "10", "15", "30", "60" };
                }
                else
                {
                    List<string> intervalTemp = new List<string>();
                    // This builds "1" through "60". SelectedIndex 1 then picks "2", not "10", for
                    // these models.
                    for (int i = 0; i < 60; i++)
                    {
                        intervalTemp.Add((i + 1).ToString());
                    }
                    this.cbbRecordingInterval.ItemsSource = intervalTemp.ToArray();
                }
                this.cbbRecordingInterval.SelectedIndex = 1;

                // This is the default for the typed-interval box, which models without the
                // interval list use.
                this.txtRecordingInterval.Text = "5";
                this.cbbReportingInterval.ItemsSource = new string[] { "5", "10", "15", "30", "60" };
                // Index 1 selects "10" from the reporting list.
                this.cbbReportingInterval.SelectedIndex = 1;
                this.cbbProtocolType.ItemsSource = new string[] { "UDP", "TCP", "HTTP", "MQTT" };
                // Index 1 selects "TCP", the second entry.
                this.cbbProtocolType.SelectedIndex = 1;
                this.txtHttpURL.Text = "";
                this.txtHttpPort.Text = "";
                this.txtMqttIP.Text = "";
                this.txtMqttPort.Text = "";
                this.txtMqttPublishTopic.Text = "";
                this.txtMqttSubscribeTopic.Text = "";
                this.txtMqttUserName.Text = "";
                this.txtMqttPassword.Text = "";
                // The TCP, HTTP and MQTT groups are collapsed here whatever protocol is selected.
                // This method never makes them visible.
                this.gTcp.Visibility = System.Windows.Visibility.Collapsed;
                this.gHttp.Visibility = System.Windows.Visibility.Collapsed;
                this.gMqtt.Visibility = System.Windows.Visibility.Collapsed;

                // The APN type and authentication lists get items here but no selection.
                this.cbbAPNType.ItemsSource = new string[] { "IP", "IPV6", "IPV4V6", "Non-IP" };
                this.cbbAuthType.ItemsSource = new string[] { "NONE", "PAP", "CHAP" };
                this.txtAPN.Text = "";
                this.txtAPNName.Text = "";
                this.txtAPNPassword.Text = "";

                // DNS override starts off, and its two server boxes start blank and disabled,
                // matching the unchecked box.
                this.ccbDNS.IsChecked = false;
                this.txtDNS1.Text = "";
                this.txtDNS2.Text = "";
                this.txtDNS1.IsEnabled = false;
                this.txtDNS2.IsEnabled = false;

                // Index 0 starts the address mode at "DHCP".
                this.cbbDHCPIPType.ItemsSource = new string[] { "DHCP", "Static IP" };
                this.cbbDHCPIPType.SelectedIndex = 0;

                // Both calibration offsets start at zero.
                this.txtTempCalibration.Text = "0";
                this.txtRHCalibration.Text = "0";

                this.ccbFlight.IsChecked = false;
                // Year items start at 2018, so the current year minus 2018 is that year's position
                // in the list. Month and day are one-based values, hence the minus one. The hour
                // and minute lists start at 0, so those values serve directly as indexes.
                SetComboBoxYear(cbbInflight_y, 2018, 2030);
                SetComboBoxMonth(cbbInflight_mm);
                SetComboBoxDay(cbbInflight_d);
                SetComboBox(cbbInflight_h, 0, 23);
                SetComboBox(cbbInflight_m, 0, 59);
                this.cbbInflight_y.SelectedIndex = DateTime.Now.Year - 2018;
                this.cbbInflight_mm.SelectedIndex = DateTime.Now.Month - 1;
                this.cbbInflight_d.SelectedIndex = DateTime.Now.Day - 1;
                this.cbbInflight_h.SelectedIndex = DateTime.Now.Hour;
                this.cbbInflight_m.SelectedIndex = DateTime.Now.Minute;
                // The inbound time pickers stay disabled, matching the flight box that was just
                // unchecked.
                this.layoutInflight.IsEnabled = false;
                // The outbound pickers get the same lists and the same current-time preselection
                // as the inbound ones.
                SetComboBoxYear(this.cbbOutflight_y, 2018, 2030);
                SetComboBoxMonth(this.cbbOutflight_mm);
                SetComboBoxDay(this.cbbOutflight_d);
                SetComboBox(this.cbbOutflight_h, 0, 23);
                SetComboBox(this.cbbOutflight_m, 0, 59);
                this.cbbOutflight_y.SelectedIndex = DateTime.Now.Year - 2018;
                this.cbbOutflight_mm.SelectedIndex = DateTime.Now.Month - 1;
                this.cbbOutflight_d.SelectedIndex = DateTime.Now.Day - 1;
                this.cbbOutflight_h.SelectedIndex = DateTime.Now.Hour;
                this.cbbOutflight_m.SelectedIndex = DateTime.Now.Minute;
                this.layoutOutflight.IsEnabled = false;

                // The first shutdown option is preselected for every model.
                this.rbtnButtonShutdown1.IsChecked = true;

                //Default configurations
                layoutAPN.Visibility = Visibility.Collapsed;
                // Collapsed groups give up their space in the layout, while the Hidden rows
                // further down keep their space, so the surrounding controls do not shift.
                layoutWiFi.Visibility = Visibility.Collapsed;
                layoutDHCPIP.Visibility = Visibility.Collapsed;
                layoutStaticIP.Visibility = Visibility.Collapsed;

                // Each optional row starts hidden here. The model branches below switch on only
                // what they need, so a row a previous model showed cannot linger.
                layoutWorkingMode.Visibility = Visibility.Hidden;
                layoutFlight.Visibility = Visibility.Hidden;
                layoutShutdown.Visibility = Visibility.Hidden;
                txtRecordingInterval.Visibility = Visibility.Hidden;
                cbbRecordingInterval.Visibility = Visibility.Hidden;
                layoutReportingInterval.Visibility = Visibility.Hidden;
                layoutMultiplePackagesCount.Visibility = Visibility.Hidden;
                gbTemperatureUnit.Visibility = Visibility.Collapsed;
                gbTempRh.Visibility = Visibility.Collapsed;
                // The header is reset to its default text because the TT19 and TT20 branches
                // replace it. Without the reset, a later model would inherit their header.
                gbTempRh.Header = Properties.Resources.l_027;
                layoutRH.Visibility = Visibility.Hidden;
                layoutTempRhInterval.Visibility = Visibility.Hidden;
                layoutBuzzeringTime.Visibility = Visibility.Hidden;
                gbTempRh1.Visibility = Visibility.Collapsed;
                gbLight.Visibility = Visibility.Collapsed;
                gbVibration.Visibility = Visibility.Collapsed;
                gbCO2.Visibility = Visibility.Collapsed;
                layoutRH1.Visibility = Visibility.Hidden;
                layoutTempRhInterval1.Visibility = Visibility.Hidden;

                gbTempCalibration.Visibility = Visibility.Collapsed;
                // The calibration header and the GPS label below are reset for the same reason as
                // the group header above.
                gbTempCalibration.Header = (string)Properties.Resources.l_045;
                layoutRHCalibration.Visibility = Visibility.Hidden;

                gbTempCalibration1.Visibility = Visibility.Collapsed;
                layoutRHCalibration1.Visibility = Visibility.Hidden;

                btnPDF.Visibility = Visibility.Hidden;

                gbGps.Visibility = Visibility.Collapsed;
                labGPSOpen.Content = Properties.Resources.l_119;

                btnClearDataFlash.Visibility = Visibility.Hidden;

                // A device type that matches none of the branches below keeps only the shared
                // fields and the hidden defaults set above.
                if (deviceType == DeviceType.TT18 || deviceType == DeviceType.TT18_2G_S)
                {
                    // TT18 models use a mobile APN connection with working mode, flight and
                    // shutdown controls. Their interval is typed into the text box, because the
                    // interval list is never shown for them.
                    this.layoutAPN.Visibility = System.Windows.Visibility.Visible;

                    this.layoutWorkingMode.Visibility = System.Windows.Visibility.Visible;
                    this.cbbWorkingMode.IsEnabled = true;
                    this.layoutFlight.Visibility = System.Windows.Visibility.Visible;
                    this.layoutShutdown.Visibility = System.Windows.Visibility.Visible;
                    this.txtRecordingInterval.Visibility = System.Windows.Visibility.Visible;
                    this.cbbWorkingMode.ItemsSource = new string[] { "Turn off", "Turn on" };
                    this.layoutBuzzeringTime.Visibility = System.Windows.Visibility.Visible;

                    this.gbTempCalibration.Visibility = System.Windows.Visibility.Visible;
                    this.layoutRHCalibration.Visibility = System.Windows.Visibility.Visible;

                    this.btnClearDataFlash.Visibility = System.Windows.Visibility.Visible;
                }
                else if (deviceType == DeviceType.TT18_4G_T)
                {
                    // The 4G_T model repeats the other TT18 layout but leaves out the humidity
                    // calibration row.
                    this.layoutAPN.Visibility = System.Windows.Visibility.Visible;

                    this.layoutWorkingMode.Visibility = System.Windows.Visibility.Visible;
                    this.cbbWorkingMode.IsEnabled = true;
                    this.layoutFlight.Visibility = System.Windows.Visibility.Visible;
                    this.layoutShutdown.Visibility = System.Windows.Visibility.Visible;
                    this.txtRecordingInterval.Visibility = System.Windows.Visibility.Visible;
                    this.cbbWorkingMode.ItemsSource = new string[] { "Turn off", "Turn on" };
                    this.layoutBuzzeringTime.Visibility = System.Windows.Visibility.Visible;

                    this.gbTempCalibration.Visibility = System.Windows.Visibility.Visible;

                    this.btnClearDataFlash.Visibility = System.Windows.Visibility.Visible;
                }
                else if (deviceType == DeviceType.WF501 || deviceType == DeviceType.WF501B || deviceType == DeviceType.WF502 || deviceType == DeviceType.WF502B || deviceType == DeviceType.WF503L || deviceType == DeviceType.WF503B || deviceType == DeviceType.WF503C)
                {
                    // The WF models show Wi-Fi settings instead of an APN. They never show working
                    // mode, flight or shutdown.
                    this.layoutWiFi.Visibility = System.Windows.Visibility.Visible;
                    this.txtRecordingInterval.Visibility = System.Windows.Visibility.Visible;
                    this.gbTemperatureUnit.Visibility = System.Windows.Visibility.Visible;
                    this.gbTempRh.Visibility = System.Windows.Visibility.Visible;
                    this.layoutBuzzeringTime.Visibility = System.Windows.Visibility.Visible;

                    this.gbTempCalibration.Visibility = System.Windows.Visibility.Visible;
                    // Only the B and C variants measure humidity, so only they get the humidity
                    // row and its calibration.
                    if (deviceType == DeviceType.WF501B || deviceType == DeviceType.WF502B || deviceType == DeviceType.WF503B || deviceType == DeviceType.WF503C)
                    {
                        this.layoutRH.Visibility = System.Windows.Visibility.Visible;
                        this.layoutRHCalibration.Visibility = System.Windows.Visibility.Visible;
                    }

                    // Every WF model except WF501 and WF501B shows the multiple-packages count.
                    if (deviceType == DeviceType.WF502 || deviceType == DeviceType.WF502B || deviceType == DeviceType.WF503L || deviceType == DeviceType.WF503B || deviceType == DeviceType.WF503C)
                    {
                        this.layoutMultiplePackagesCount.Visibility = System.Windows.Visibility.Visible;
                    }

                    // Of all the models handled here, only WF503C shows the CO2 group.
                    if (deviceType == DeviceType.WF503C)
                    {
                        this.gbCO2.Visibility = System.Windows.Visibility.Visible;
                    }

                    // The WF503 variants get the DHCP/static IP choice. WF501 and WF502 variants
                    // instead get the temperature and humidity interval row and the PDF button.
                    if (deviceType == DeviceType.WF503L || deviceType == DeviceType.WF503B || deviceType == DeviceType.WF503C)
                    {
                        this.layoutDHCPIP.Visibility = System.Windows.Visibility.Visible;
                    }
                    else
                    {
                        this.layoutTempRhInterval.Visibility = System.Windows.Visibility.Visible;
                        this.btnPDF.Visibility = Visibility.Visible;
                    }

                    this.btnClearDataFlash.Visibility = System.Windows.Visibility.Visible;
                }
                else if (deviceType == DeviceType.TT19 || deviceType == DeviceType.TT19SI || deviceType == DeviceType.TT20 || deviceType == DeviceType.TT20SI)
                {
                    this.layoutAPN.Visibility = System.Windows.Visibility.Visible;

                    this.gbTemperatureUnit.Visibility = System.Windows.Visibility.Visible;
                    this.gbTempRh.Visibility = System.Windows.Visibility.Visible;
                    // This replaces the default header that was set in the defaults block.
                    this.gbTempRh.Header = Properties.Resources.l_109;
                    this.layoutRH.Visibility = isTT20 ? Visibility.Hidden : Visibility.Visible;
                    this.layoutWorkingMode.Visibility = System.Windows.Visibility.Visible;
                    this.layoutShutdown.Visibility = System.Windows.Visibility.Visible;
                    this.cbbWorkingMode.ItemsSource = new string[] { "Turn off", "Turn on" };
                    // Only the base TT19 and TT20 get the GPS group, and its open-time field stays
                    // hidden.
                    if (deviceType == DeviceType.TT19 || deviceType == DeviceType.TT20)
                    {
                        this.gbGps.Visibility = System.Windows.Visibility.Visible;
                        this.labGPSOpen.Content = Properties.Resources.l_128;
                        this.txtGPSOpenTime.Visibility = Visibility.Hidden;
                        this.labGPSOpenTime.Visibility = Visibility.Hidden;
                    }
                    this.gbLight.Visibility = System.Windows.Visibility.Visible;
                    this.gbVibration.Visibility = System.Windows.Visibility.Visible;
                    this.gbTempCalibration.Visibility = System.Windows.Visibility.Visible;
                    this.gbTempCalibration.Header = (string)Properties.Resources.l_111;
                    this.layoutRHCalibration.Visibility = isTT20 ? Visibility.Hidden : Visibility.Visible;

                	// At firmware 1.7 or later, working mode is locked and the interval is chosen
                	// from the list together with a reporting interval. Earlier firmware keeps
                	// working mode editable and uses the typed interval with a packages count.
                	if (version.CompareTo(new Version("1.7")) >= 0)
                	{
                        this.cbbWorkingMode.IsEnabled = false;

                        this.cbbRecordingInterval.Visibility = Visibility.Visible;
                        this.layoutReportingInterval.Visibility = Visibility.Visible;
                    }
                	else
                	{
                        this.cbbWorkingMode.IsEnabled = true;

                        this.txtRecordingInterval.Visibility = Visibility.Visible;
                        this.layoutMultiplePackagesCount.Visibility = Visibility.Visible;
                    }
                }
                else if (deviceType == DeviceType.TT19EX || deviceType == DeviceType.TT19SE || deviceType == DeviceType.TT20SE)
                {
                    this.layoutAPN.Visibility = System.Windows.Visibility.Visible;

                    this.gbTemperatureUnit.Visibility = System.Windows.Visibility.Visible;
                    this.gbTempRh.Visibility = System.Windows.Visibility.Visible;
                    this.gbTempRh.Header = Properties.Resources.l_109;
                    // Of this branch, only TT20SE has isTT20 true, so only it hides the humidity
                    // rows.
                    this.layoutRH.Visibility = isTT20 ? Visibility.Hidden : Visibility.Visible;
                    this.gbTempRh1.Visibility = System.Windows.Visibility.Visible;
                    this.gbTempRh1.Header = Properties.Resources.l_127;
                    this.layoutWorkingMode.Visibility = System.Windows.Visibility.Visible;
                    this.layoutShutdown.Visibility = System.Windows.Visibility.Visible;
                    this.cbbWorkingMode.ItemsSource = new string[] { "Turn off", "Turn on" };
                    // Of these variants, only TT19EX gets the GPS group.
                    if (deviceType == DeviceType.TT19EX)
                    {
                        this.gbGps.Visibility = System.Windows.Visibility.Visible;
                        this.labGPSOpen.Content = Properties.Resources.l_128;
                        this.txtGPSOpenTime.Visibility = Visibility.Hidden;
                        this.labGPSOpenTime.Visibility = Visibility.Hidden;
                    }
                    this.gbLight.Visibility = System.Windows.Visibility.Visible;
                    this.gbVibration.Visibility = System.Windows.Visibility.Visible;
                    this.gbTempCalibration.Visibility = System.Windows.Visibility.Visible;
                    this.gbTempCalibration.Header = (string)Properties.Resources.l_111;
                    this.layoutRHCalibration.Visibility = isTT20 ? Visibility.Hidden : Visibility.Visible;
                    this.gbTempCalibration1.Visibility = System.Windows.Visibility.Visible;
                    this.gbTempCalibration1.Header = (string)Properties.Resources.l_112;

                    // This applies the same 1.7 firmware threshold as the base TT19 branch.
                    if (version.CompareTo(new Version("1.7")) >= 0)
                    {
                        this.cbbWorkingMode.IsEnabled = false;

                        this.cbbRecordingInterval.Visibility = Visibility.Visible;
                        this.layoutReportingInterval.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        this.cbbWorkingMode.IsEnabled = true;

                        this.txtRecordingInterval.Visibility = Visibility.Visible;
                        this.layoutMultiplePackagesCount.Visibility = Visibility.Visible;
                    }
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
