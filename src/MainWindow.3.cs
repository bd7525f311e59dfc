/*
 * Part of the main window that writes a configuration to a connected USB device and reads one back
 * from it. Each setting is sent or received as ASCII text framed as "*", the password, a
 * three-digit code, comma-separated fields and "#". Both methods do their work on a background
 * Task and return at once, using the IsSaving and IsReading flags so that only one save or one
 * read runs at a time. Results reach the caller through a callback that is posted to the UI thread
 * with Dispatcher.BeginInvoke. After a save finishes its writes, it reads the configuration back
 * through GetDeviceConfig before it reports success.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.NetworkInformation;
using System.Reflection.Emit;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Forms;
using TZ.USB.Lider;
using static TZ.USB.Lider.LiderUsb;
using Button = System.Windows.Controls.Button;
using MessageBox = System.Windows.MessageBox;

namespace UsbConfig
{
    public partial class MainWindow : Window
    {
        #region Get/Set Sensor Cmd

        #region WF503
        /// <summary>
        /// Returns false if a save is already running. Otherwise it starts the write sequence and
        /// returns true, which means only that the save began. The real outcome arrives later
        /// through onSetDeviceConfig on the UI thread. Every exit path inside the task clears
        /// IsSaving before it posts the callback, so the next save can start.
        /// </summary>
        public bool SetDeviceConfig_TT18(UsbConfig.Model.DeviceConfig config, Action<bool> onSetDeviceConfig) {
            // The flag is checked and then set on the calling thread, before the task exists, so a
            // second call made while this save runs is refused.
            if (IsSaving) { return false; }
            IsSaving = true;
            Task t = new Task(() => {
                // This runs first on the worker thread, before any command text is formatted or
                // sent.
                SetCultureLanguage();
                try {


                    // The same variable holds each command's bytes in turn, and each write gets a
                    // new array from GetBytes.
                    byte[] data = null;

                    #region 厂家
                    // The ID command, code 002, is sent only in factory mode. In any other mode
                    // config.ID is never written.
                    if (IsFactory) {
                        // Every command follows this pattern. For example, password "123456" and
                        // ID "A1" give the text "*123456,002,A1#", which is then encoded as ASCII
                        // bytes.
                        data = Encoding.ASCII.GetBytes(string.Format("*{0},002,{1}#", Password, config.ID));
                        // Every write uses 206 and 0x30000000, and only the payload changes. A
                        // false return ends the whole sequence here. Later commands are not sent,
                        // and settings that earlier commands already changed stay changed on the
                        // device.
                        if (!TM_WriteDeviceData(206, 0x30000000, data)) {
                            IsSaving = false;
                            // The callback goes through the dispatcher so the handler runs on the
                            // UI thread. The null check lets a caller pass no callback.
                            Dispatcher.BeginInvoke(new Action(() => {
                                if (null != onSetDeviceConfig) { onSetDeviceConfig(false); }
                            }));
                            return;
                        }
                    }
                    #endregion
                    #region 光源模式
                    // The working mode is sent as code 005, in the form the config object gives
                    // it.
                    data = Encoding.ASCII.GetBytes(string.Format("*{0},005,{1}#", Password, config.WorkingMode));
                    if (!TM_WriteDeviceData(206, 0x30000000, data)) {
                        IsSaving = false;
                        Dispatcher.BeginInvoke(new Action(() => {
                            if (null != onSetDeviceConfig) { onSetDeviceConfig(false); }
                        }));
                        return;
                    }
                    #endregion
                    #region 时间
                    // The device clock is set from the PC's UTC time, not its local time.
                    DateTime d = DateTime.UtcNow;

                    // Each part is two digits: the year as "yy" and the hour in 24-hour form. For
                    // example, 07:08:09 UTC ends the command with ",07,08,09#".
                    data = Encoding.ASCII.GetBytes(string.Format("*{0},006,{1},{2},{3},{4},{5},{6}#",
                        Password,
                        d.ToString("yy"),
                        d.ToString("MM"),
                        d.ToString("dd"),
                        d.ToString("HH"),
                        d.ToString("mm"),
                        d.ToString("ss")
                        ));
                    if (!TM_WriteDeviceData(206, 0x30000000, data)) {
                        IsSaving = false;
                        Dispatcher.BeginInvoke(new Action(() => {
                            if (null != onSetDeviceConfig) { onSetDeviceConfig(false); }
                        }));
                        return;
                    }

                    #endregion
                    #region ACK1取反 ACK2 独立设备无用
                    // The 7-character extend string keeps character 0 of config.Extend, puts the
                    // ACK flag at position 1 and the button-shutdown flag at position 2, then
                    // appends characters 3 to 6. For example, "0001000" with ACK on and shutdown
                    // off becomes "0"+"1"+"0"+"1000", which is "0101000". config.Extend must be at
                    // least 7 characters long.
                    string extend = config.Extend.Substring(0, 1) + (config.IsOpenACK ? "1" : "0") + (config.IsOpenButtonShutdown ? "1" : "0") + config.Extend.Substring(3, 4);
                    data = Encoding.ASCII.GetBytes(string.Format("*{0},008,{1}#", Password, extend));
                    if (!TM_WriteDeviceData(206, 0x30000000, data)) {
                        IsSaving = false;
                        Dispatcher.BeginInvoke(new Action(() => {
                            if (null != onSetDeviceConfig) { onSetDeviceConfig(false); }
                        }));
                        return;
                    }
                    #endregion
                    #region APN
                    // Code 012 carries the APN type, the authentication type and the APN itself.
                    // The values are inserted as they are, between commas.
                    string cmd = string.Format("*{0},012,{1},{2},{3}#",
                        Password,
                        config.APNType,
                        config.APNAuthType,
                        config.APN
                        );
                    data = Encoding.ASCII.GetBytes(cmd);
                    if (!TM_WriteDeviceData(206, 0x30000000, data)) {
                        IsSaving = false;
                        Dispatcher.BeginInvoke(new Action(() => {
                            if (null != onSetDeviceConfig) { onSetDeviceConfig(false); }
                        }));
                        return;
                    }

                    // Code 013 sends the APN user name and password as a separate command after
                    // 012.
                    cmd = string.Format("*{0},013,{1},{2}#",
                        Password,
                        config.APNName,
                        config.APNPassword
                        );
                    data = Encoding.ASCII.GetBytes(cmd);
                    if (!TM_WriteDeviceData(206, 0x30000000, data)) {
                        IsSaving = false;
                        Dispatcher.BeginInvoke(new Action(() => {
                            if (null != onSetDeviceConfig) { onSetDeviceConfig(false); }
                        }));
                        return;
                    }
                    // Code 014 sends the DNS switch as 1 or 0, followed by both server addresses.
                    data = Encoding.ASCII.GetBytes(string.Format("*{0},014,{1},{2},{3}#",
                        Password,
                        config.IsEnableDns ? 1 : 0,
                        config.DNS1,
                        config.DNS2
                        ));
                    if (!TM_WriteDeviceData(206, 0x30000000, data)) {
                        IsSaving = false;
                        Dispatcher.BeginInvoke(new Action(() => {
                            if (null != onSetDeviceConfig) { onSetDeviceConfig(false); }
                        }));
                        return;
                    }
                    #endregion
                    #region HTTP / MQTT
                    // The branch depends on config.Hardware, upper-cased so the test ignores case.
                    // HTTP is tested first, so a string containing both words takes the HTTP
                    // branch. A string containing neither falls to the plain branch. All three
                    // branches send code 015.
                    if (config.Hardware.ToUpper().Contains("HTTP"))
                    {
                        data = Encoding.ASCII.GetBytes(string.Format("*{0},015,{1},{2},{3}#",
                        Password,
                        Regex.IsMatch(config.IP, @"^((2[0-4]\d|25[0-5]|[01]?\d\d?)\.){3}(2[0-4]\d|25[0-5]|[01]?\d\d?)$") ? 0 : 1,
                        config.HttpUrl,
                        config.Port
                        ));
                        if (!TM_WriteDeviceData(206, 0x30000000, data))
                        {
                            IsSaving = false;
                            Dispatcher.BeginInvoke(new Action(() =>
                            {
                                if (null != onSetDeviceConfig) { onSetDeviceConfig(false); }
                            }));
                            return;
                        }
                    }
                    else if (config.Hardware.ToUpper().Contains("MQTT"))
                    {
                        // The MQTT form of 015 adds the broker user name and password after the
                        // address and port.
                        cmd = string.Format("*{0},015,{1},{2},{3},{4},{5}#",
                        Password,
                        Regex.IsMatch(config.IP, @"^((2[0-4]\d|25[0-5]|[01]?\d\d?)\.){3}(2[0-4]\d|25[0-5]|[01]?\d\d?)$") ? 0 : 1,
                        config.IP,
                        config.Port,
                        config.MqttUserName,
                        config.MqttPassword
                        );
                        data = Encoding.ASCII.GetBytes(cmd);
                        if (!TM_WriteDeviceData(206, 0x30000000, data))
                        {
                            IsSaving = false;
                            Dispatcher.BeginInvoke(new Action(() =>
                            {
                                if (null != onSetDeviceConfig) { onSetDeviceConfig(false); }
                            }));
                            return;
                        }

                        // Code 016 follows and carries the publish topic and then the subscribe
                        // topic. It is sent only on the MQTT path.
                        cmd = string.Format("*{0},016,{1},{2}#",
                        Password,
                        config.MqttPublishTopic,
                        config.MqttSubscribeTopic
                        );
                        data = Encoding.ASCII.GetBytes(cmd);
                        if (!TM_WriteDeviceData(206, 0x30000000, data))
                        {
                            IsSaving = false;
                            Dispatcher.BeginInvoke(new Action(() =>
                            {
                                if (null != onSetDeviceConfig) { onSetDeviceConfig(false); }
                            }));
                            return;
                        }
                    }
                    else
						{
							// When the hardware string names neither protocol, 015 carries only
							// the IPv4 flag, the address and the port.
							cmd = string.Format("*{0},015,{1},{2},{3}#",
							Password,
							Regex.IsMatch(config.IP, @"^((2[0-4]\d|25[0-5]|[01]?\d\d?)\.){3}(2[0-4]\d|25[0-5]|[01]?\d\d?)$") ? 0 : 1,
							config.IP,
							config.Port
							);
							data = Encoding.ASCII.GetBytes(cmd);
							if (!TM_WriteDeviceData(206, 0x30000000, data))
							{
								IsSaving = false;
								Dispatcher.BeginInvoke(new Action(() =>
								{
									if (null != onSetDeviceConfig) { onSetDeviceConfig(false); }
								}));
								return;
							}
						}
						#endregion
						#region 采集间隔
						// Code 018 sends the collection interval as config.Interval gives it.
						data = Encoding.ASCII.GetBytes(string.Format("*{0},018,{1}#", Password, config.Interval));
                    if (!TM_WriteDeviceData(206, 0x30000000, data))
						{
							IsSaving = false;
							Dispatcher.BeginInvoke(new Action(() =>
							{
								if (null != onSetDeviceConfig) { onSetDeviceConfig(false); }
							}));
							return;
						}

						#endregion
						#region 上传协议类型
						// Code 019 sends the upload protocol type. GetDeviceConfig_WF later reads
						// this value back and uses it to decide where the 015 address goes.
						data = Encoding.ASCII.GetBytes(string.Format("*{0},019,{1}#", Password, config.ProtocolType));
                    if (!TM_WriteDeviceData(206, 0x30000000, data))
						{
							IsSaving = false;
							Dispatcher.BeginInvoke(new Action(() =>
							{
								if (null != onSetDeviceConfig) { onSetDeviceConfig(false); }
							}));
							return;
						}
						#endregion
						#region 校准
						// The calibration switch is forced on when either offset is not zero.
						// Nothing here turns it off, so a switch that is already on stays on even
						// when both offsets are zero. This changes the caller's config object.
						if (0 != config.TemperatureCalibration || 0 != config.HumidityCalibration)
							{
								config.IsOpenCalibration = true;
							}
							// Values of zero or more get an explicit "+" sign, and negative values
							// already carry "-". For example, 1.5 becomes "+1.5", 0 becomes "+0"
							// and -2 becomes "-2".
							string sTemp = config.TemperatureCalibration >= 0 ? ("+" + config.TemperatureCalibration) : (config.TemperatureCalibration + "");
							string sHumidity = config.HumidityCalibration >= 0 ? ("+" + config.HumidityCalibration) : (config.HumidityCalibration + "");

							// Code 050 sends the switch as 1 or 0, then the signed temperature
							// offset and the signed humidity offset.
							cmd = string.Format("*{0},050,{1},{2},{3}#",
							Password,
							config.IsOpenCalibration ? 1 : 0,
							sTemp,
							sHumidity
							);
							data = Encoding.ASCII.GetBytes(cmd);
							if (!TM_WriteDeviceData(206, 0x30000000, data))
							{
								IsSaving = false;
								Dispatcher.BeginInvoke(new Action(() =>
								{
									if (null != onSetDeviceConfig) { onSetDeviceConfig(false); }
								}));
								return;
							}
							#endregion
							#region FlightMode
							// Code 060 sends the flight-mode switch as 1 or 0, then the InFlight
							// and OutFlight values.
							data = Encoding.ASCII.GetBytes(string.Format("*{0},060,{1},{2},{3}#", Password, config.IsEnableFlight ? 1 : 0, config.InFlight, config.OutFlight));
                    if (!TM_WriteDeviceData(206, 0x30000000, data))
						{
							IsSaving = false;
							Dispatcher.BeginInvoke(new Action(() =>
							{
								if (null != onSetDeviceConfig) { onSetDeviceConfig(false); }
							}));
							return;
						}

						#endregion

						// After all writes succeed, the configuration is read back through
						// GetDeviceConfig, a separate method from GetDeviceConfig_WF below. If
						// that read does not start, failure is reported at once. IsSaving stays
						// true until the read-back callback runs.
						if (!GetDeviceConfig(((newconfig) => {
                        // newconfig is not compared with what was written. Success here means the
                        // read-back called back, not that the device holds the sent values.
                        bool isSucceed = true;
                       
                        IsSaving = false;
                        Dispatcher.BeginInvoke(new Action(() => {
                            if (null != onSetDeviceConfig) { onSetDeviceConfig(isSucceed); }
                        }));
                    }))) {
                        IsSaving = false;
                        Dispatcher.BeginInvoke(new Action(() => {
                            if (null != onSetDeviceConfig) { onSetDeviceConfig(false); }
                        }));
                    }
                } catch (Exception ex) {
                    // Any exception in the sequence is logged under this method's name and
                    // reported as false. Examples are a config.Extend shorter than 7 characters, a
                    // null Hardware string, or a write that throws.
                    LogHelper.WriteLog(LogFile.Error, this.GetType().ToString() + " SetDeviceConfig_TT18 => " + ex.Message);
                    IsSaving = false;
                    Dispatcher.BeginInvoke(new Action(() => {
                        if (null != onSetDeviceConfig) { onSetDeviceConfig(false); }
                    }));
                }
            });
            // The task starts only here, so the method returns true before any command has been
            // sent.
            t.Start();

            return true;
        }

        /// <summary>
        /// Returns false if a read is already running. Otherwise it starts the reads and returns
        /// true. The callback later receives a filled config, or null if any device read fails. A
        /// reply with the wrong field count, or one that does not parse, does not fail the read. It
        /// only leaves those properties as the DeviceConfig(_Device) constructor set them.
        /// </summary>
        public bool GetDeviceConfig_WF(Action<UsbConfig.Model.DeviceConfig> onGetDeviceConfig) {
            if (IsReading) {return false;}
            IsReading = true;
            Task t = new Task(() => {
                SetCultureLanguage();
                try {
                    // The result starts from the connected device's description. Each section
                    // below overwrites only the properties it manages to parse.
                    UsbConfig.Model.DeviceConfig config = new UsbConfig.Model.DeviceConfig(_Device);

                    byte[] data = null;
                    #region 告警设置--温度
                    // Each read gets a new buffer, so the bytes of an earlier reply cannot leak
                    // into this one. The read fills it by ref, and the whole buffer is then
                    // decoded and split.
                    data = new byte[50];
                    // Every read uses 236 and an address built from a hex string. The last digits
                    // of each string line up with the command codes the writer uses, such as 006,
                    // 008, 015, 018, 019 and 050.
                    if (!TM_ReadDeviceData(236, BytesUtil.ToInt(BytesUtil.FromHexString("03000003")), ref data))
                    {
                        IsReading = false;
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (null != onGetDeviceConfig) { onGetDeviceConfig(null); }
                        }));
                        return;
                    }

                    // This reply must split into exactly 6 fields. pkg[1] and pkg[2] are the
                    // temperature high and low, pkg[3] and pkg[4] the humidity high and low, and
                    // pkg[5] the alarm interval.
                    string[] pkg = GetCmdPackage(Encoding.ASCII.GetString(data, 0, data.Length));
                    if (null != pkg && pkg.Length == 6)
                    {

                        // Only these four types also store the humidity limits. Other types ignore
                        // pkg[3] and pkg[4] even though the 6-field check still applies.
                        if (_Device.DType == UsbConfig.Model.DeviceType.WF501B
                            || _Device.DType == UsbConfig.Model.DeviceType.WF502B
                            || _Device.DType == UsbConfig.Model.DeviceType.WF503B
                            || _Device.DType == UsbConfig.Model.DeviceType.WF503C)
                        {
                            // A parse error ends this section silently. Properties set before the
                            // error keep their values, so the alarm list can be filled while
                            // AlarmInterval stays unchanged.
                            try
                            {
                                config.TemperatureAlarmList0 = new List<UsbConfig.Model.AlarmSetting>();
                                config.TemperatureAlarmList0.Add(new UsbConfig.Model.AlarmSetting { L = ConvertExtension.ToDouble(pkg[2]), H = ConvertExtension.ToDouble(pkg[1]) });
                                config.HumidityAlarmList0 = new List<UsbConfig.Model.AlarmSetting>();
                                config.HumidityAlarmList0.Add(new UsbConfig.Model.AlarmSetting { L = ConvertExtension.ToDouble(pkg[4]), H = ConvertExtension.ToDouble(pkg[3]) });
                                config.AlarmInterval = Convert.ToInt32(pkg[5]);
                            }
                            catch (Exception ex)
                            {
                            }
                        }
                        else
                        {
                            try
                            {
                                config.TemperatureAlarmList0 = new List<UsbConfig.Model.AlarmSetting>();
                                config.TemperatureAlarmList0.Add(new UsbConfig.Model.AlarmSetting { L = ConvertExtension.ToDouble(pkg[2]), H = ConvertExtension.ToDouble(pkg[1]) });
                                config.AlarmInterval = Convert.ToInt32(pkg[5]);
                            }
                            catch (Exception ex)
                            {
                            }
                        }

                    }
                    #endregion 
                    #region 设备时间
                    data = new byte[50];
                    if (!TM_ReadDeviceData(236, BytesUtil.ToInt(BytesUtil.FromHexString("03000006")), ref data))
                    {
                        IsReading = false;
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (null != onGetDeviceConfig) { onGetDeviceConfig(null); }
                        }));
                        return;
                    }

                    pkg = GetCmdPackage(Encoding.ASCII.GetString(data, 0, data.Length));
                    // Seven fields are expected: year, month, day, hour, minute and second. Each
                    // goes through Convert.ToInt32 to drop leading zeros, so "07","08","09" become
                    // "7:8:9". The text is joined as "Y/M/D h:m:s" and parsed with the thread's
                    // current culture, then turned into a UTC timestamp.
                    if (null != pkg && pkg.Length == 7)
                    {
                        try
                        {
                            config.DeviceDateTime = DateTimeUtil.GetUTCTimestamp(Convert.ToDateTime(Convert.ToInt32(pkg[1]).ToString()
                                + "/" + Convert.ToInt32(pkg[2]).ToString()
                                + "/" + Convert.ToInt32(pkg[3]).ToString()
                                + " " + Convert.ToInt32(pkg[4]).ToString()
                                + ":" + Convert.ToInt32(pkg[5]).ToString()
                                + ":" + Convert.ToInt32(pkg[6]).ToString()));
                        }
                        catch (Exception ex)
                        {
                        }
                    }
                    #endregion
                    #region Extend温度单位 0摄氏度 1华氏度 黑匣子等不合适该位
                    data = new byte[50];
                    if (!TM_ReadDeviceData(236, BytesUtil.ToInt(BytesUtil.FromHexString("03000008")), ref data))
                    {
                        IsReading = false;
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (null != onGetDeviceConfig) { onGetDeviceConfig(null); }
                        }));
                        return;
                    }

                    pkg = GetCmdPackage(Encoding.ASCII.GetString(data, 0, data.Length));
                    // Eight fields are expected, each making up one character of Extend. pkg[2] is
                    // position 1, the same place the writer puts the ACK flag, and pkg[3] "1"
                    // gives TemperatureUnit 1, with anything else giving 0.
                    if (null != pkg && pkg.Length == 8)
                    {
                        try
                        {
                            config.IsOpenACK = pkg[2] == "1" ? true : false;
                            config.TemperatureUnit = pkg[3] == "1" ? 1 : 0;
                            config.Extend = (pkg[1] + pkg[2] + pkg[3] + pkg[4] + pkg[5] + pkg[6] + pkg[7]);
                        }
                        catch (Exception ex)
                        {
                        }
                    }
                    #endregion

                    #region CO2
                    // The CO2 limits are read only for WF503C. pkg[1] is the high limit and pkg[2]
                    // the low one.
                    if (_Device.DType == UsbConfig.Model.DeviceType.WF503C)
					{
						data = new byte[50];
						if (!TM_ReadDeviceData(236, BytesUtil.ToInt(BytesUtil.FromHexString("03000013")), ref data))
						{
							IsReading = false;
							Dispatcher.BeginInvoke(new Action(() =>
							{
								if (null != onGetDeviceConfig) { onGetDeviceConfig(null); }
							}));
							return;
						}
						pkg = GetCmdPackage(Encoding.ASCII.GetString(data, 0, data.Length));
						if (null != pkg && pkg.Length == 4)
						{
							try
							{
								config.CO2Alarmlist = new List<UsbConfig.Model.AlarmSetting>();
								config.CO2Alarmlist.Add(new UsbConfig.Model.AlarmSetting { L = ConvertExtension.ToDouble(pkg[2]), H = ConvertExtension.ToDouble(pkg[1]) });
							}
							catch (Exception ex)
							{
							}
						}
					}

                    #endregion

                    #region 上传协议类型
                    // The protocol type must be read before the IP section, because that section
                    // uses ProtocolType to decide where the address goes. If this reply does not
                    // parse, the constructor's value decides.
                    data = new byte[50];
                    if (!TM_ReadDeviceData(236, BytesUtil.ToInt(BytesUtil.FromHexString("03000019")), ref data))
                    {
                        IsReading = false;
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (null != onGetDeviceConfig) { onGetDeviceConfig(null); }
                        }));
                        return;
                    }

                    pkg = GetCmdPackage(Encoding.ASCII.GetString(data, 0, data.Length));
                    if (null != pkg && pkg.Length == 2)
                    {
                        try
                        {
                            config.ProtocolType = Convert.ToInt32(pkg[1]);
                        }
                        catch (Exception ex)
                        {
                        }
                    }
                    #endregion
                    #region IP
                    // This buffer is larger than the 50 bytes used for most sections, so longer
                    // addresses fit.
                    data = new byte[64];

                    if (!TM_ReadDeviceData(236, BytesUtil.ToInt(BytesUtil.FromHexString("03000015")), ref data))
                    {
                        IsReading = false;
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (null != onGetDeviceConfig) { onGetDeviceConfig(null); }
                        }));
                        return;
                    }

                    pkg = GetCmdPackage(Encoding.ASCII.GetString(data, 0, data.Length));
                    // Of the four fields, pkg[2] is the address and pkg[3] the port. pkg[1], where
                    // the writer puts the IPv4 flag, is not used. With ProtocolType 2 the address
                    // goes to HttpUrl, and with any other value it goes to IP.
                    if (null != pkg && pkg.Length == 4)
                    {
                        try
                        {
                            if (config.ProtocolType == 2)
                            {
                                config.HttpUrl = pkg[2];
                                config.Port = Convert.ToInt32(pkg[3]);
                            }
                            else
                            {
                                config.IP = pkg[2];
                                config.Port = Convert.ToInt32(pkg[3]);
                            }
                        }
                        catch (Exception ex)
                        {
                        }
                    }
                    #endregion
                    #region Interval
                    data = new byte[50];

                    if (!TM_ReadDeviceData(236, BytesUtil.ToInt(BytesUtil.FromHexString("03000018")), ref data))
                    {
                        IsReading = false;
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (null != onGetDeviceConfig) { onGetDeviceConfig(null); }
                        }));
                        return;
                    }

                    pkg = GetCmdPackage(Encoding.ASCII.GetString(data, 0, data.Length));
                    if (null != pkg && pkg.Length == 2)
                    {
                        try
                        {
                            config.Interval = Convert.ToInt32(pkg[1]);
                        }
                        catch (Exception ex)
                        {
                        }
                    }
                    #endregion
                    #region Wifi名称,密码
                    // The WiFi name and password need exactly 3 fields, so a name or password
                    // containing a comma fails the field-count check and is not stored.
                    data = new byte[150];

                    if (!TM_ReadDeviceData(236, BytesUtil.ToInt(BytesUtil.FromHexString("03000020")), ref data))
                    {
                        IsReading = false;
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (null != onGetDeviceConfig) { onGetDeviceConfig(null); }
                        }));
                        return;
                    }

                    pkg = GetCmdPackage(Encoding.ASCII.GetString(data, 0, data.Length));
                    if (null != pkg && pkg.Length == 3)
                    {
                        try
                        {
                            config.WiFi = pkg[1];
                            config.WiFiPassword = pkg[2];
                        }
                        catch (Exception ex)
                        {
                        }
                    }
                    #endregion
                    #region DHCP
                    // The DHCP reply needs 5 fields: the IP type, then the address, subnet mask
                    // and gateway as text.
                    data = new byte[150];

                    if (!TM_ReadDeviceData(236, BytesUtil.ToInt(BytesUtil.FromHexString("03000021")), ref data))
                    {
                        IsReading = false;
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (null != onGetDeviceConfig) { onGetDeviceConfig(null); }
                        }));
                        return;
                    }

                    pkg = GetCmdPackage(Encoding.ASCII.GetString(data, 0, data.Length));
                    if (null != pkg && pkg.Length == 5)
                    {
                        try
                        {
                            config.DHCPIPType = Convert.ToInt32(pkg[1]);
                            config.IPAddress = pkg[2];
                            config.SubnetMask = pkg[3];
                            config.GatewayAddress = pkg[4];

                        }
                        catch (Exception ex)
                        {
                        }
                    }
                    #endregion
                    #region Dns
                    // The DNS reply needs 4 fields. Only "1" turns DNS on, followed by the two
                    // server addresses.
                    data = new byte[150];

                    if (!TM_ReadDeviceData(236, BytesUtil.ToInt(BytesUtil.FromHexString("03000022")), ref data))
                    {
                        IsReading = false;
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (null != onGetDeviceConfig) { onGetDeviceConfig(null); }
                        }));
                        return;
                    }

                    pkg = GetCmdPackage(Encoding.ASCII.GetString(data, 0, data.Length));
                    if (null != pkg && pkg.Length == 4)
                    {
                        try
                        {
                            config.IsEnableDns = pkg[1] == "1" ? true : false;
                            config.DNS1 = pkg[2];
                            config.DNS2 = pkg[3];

                        }
                        catch (Exception ex)
                        {
                        }
                    }
                    #endregion
                    
                    #region 蜂鸣时间
                    // The buzzer time is a single integer field after the header.
                    data = new byte[50];
                    if (!TM_ReadDeviceData(236, BytesUtil.ToInt(BytesUtil.FromHexString("03000036")), ref data))
                    {
                        IsReading = false;
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (null != onGetDeviceConfig) { onGetDeviceConfig(null); }
                        }));
                        return;
                    }

                    pkg = GetCmdPackage(Encoding.ASCII.GetString(data, 0, data.Length));
                    if (null != pkg && pkg.Length == 2)
                    {
                        try
                        {
                            config.BuzzeringTime = Convert.ToInt32(pkg[1]);
                        }
                        catch (Exception ex)
                        {}
                    }
                    #endregion

                    #region 多包上传
                    // The multiple-package count is read only for the five types listed, and other
                    // types keep the constructor's value.
                    if (_Device.DType == UsbConfig.Model.DeviceType.WF502 || _Device.DType == UsbConfig.Model.DeviceType.WF502B || _Device.DType == UsbConfig.Model.DeviceType.WF503L || _Device.DType == UsbConfig.Model.DeviceType.WF503B || _Device.DType == UsbConfig.Model.DeviceType.WF503C)
					{
						data = new byte[50];
						if (!TM_ReadDeviceData(236, BytesUtil.ToInt(BytesUtil.FromHexString("03000070")), ref data))
						{
							IsReading = false;
							Dispatcher.BeginInvoke(new Action(() =>
							{
								if (null != onGetDeviceConfig) { onGetDeviceConfig(null); }
							}));
							return;
						}

						pkg = GetCmdPackage(Encoding.ASCII.GetString(data, 0, data.Length));
						if (null != pkg && pkg.Length == 2)
						{
							try
							{
								config.MultiplePackagesCount = Convert.ToInt32(pkg[1]);
							}
							catch (Exception ex)
							{
							}
						}
					}
					#endregion

					#region 校准 050
					// The calibration reply needs 4 fields: the switch, the temperature offset and
					// the humidity offset.
					data = new byte[50];
                    if (!TM_ReadDeviceData(236, BytesUtil.ToInt(BytesUtil.FromHexString("03000050")), ref data))
                    {
                        IsReading = false;
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (null != onGetDeviceConfig) { onGetDeviceConfig(null); }
                        }));
                        return;
                    }
                    pkg = GetCmdPackage(Encoding.ASCII.GetString(data, 0, data.Length));
                    if (null != pkg && pkg.Length == 4)
                    {
                        try
                        {
                            config.IsOpenCalibration = pkg[1].Trim() == "1" ? true : false;

                            var T = pkg[2].Trim();
                            // The number is taken from between the first and last characters of
                            // the field, and negated when the first character is "-". A first
                            // character that is not "-" is dropped all the same. A field shorter
                            // than two characters throws inside Substring and lands in the catch
                            // below.
                            if (T.Substring(0, 1) == "-") { config.TemperatureCalibration = ConvertExtension.ToDouble(T.Substring(1, T.Length - 2)) * -1; }
                            else { config.TemperatureCalibration = ConvertExtension.ToDouble(T.Substring(1, T.Length - 2)); }

                            var H = pkg[3].Trim();
                            if (H.Substring(0, 1) == "-") { config.HumidityCalibration = ConvertExtension.ToDouble(H.Substring(1, H.Length - 2)) * -1; }
                            else { config.HumidityCalibration = ConvertExtension.ToDouble(H.Substring(1, H.Length - 2)); }
                        }
                        catch (Exception ex)
                        {
                            // Unlike the other sections, a parse failure here logs the raw reply.
                            // IsOpenCalibration may already have been set before the failure.
                            LogHelper.WriteLog(LogFile.Error, "ERROR 050 =>" + Encoding.ASCII.GetString(data, 0, data.Length));
                        }
                    }
                    #endregion

                    // The flag is cleared before the callback is posted, so the handler may start
                    // another read. It receives config.Clone(), not the local instance built here.
                    IsReading = false;
                    Dispatcher.BeginInvoke(new Action(() => {
                        if (null != onGetDeviceConfig) { onGetDeviceConfig((UsbConfig.Model.DeviceConfig)config.Clone()); }
                    }));
                } catch (Exception ex) {
                    // Any error outside the per-section catches, including a read that throws, is
                    // logged with its stack trace and reported as null.
                    LogHelper.WriteLog(LogFile.Error, this.GetType().ToString() + " GetDeviceConfig_WF501 => " + ex.Message + ex.StackTrace);
                    IsReading = false;
                    Dispatcher.BeginInvoke(new Action(() => {
                        if (null != onGetDeviceConfig) { onGetDeviceConfig(null); }
                    }));
                }
            });
            // The task starts here, and the returned true means only that the reads began.
            t.Start();

           
            return true;
        }

        #endregion
        #endregion 
    }
}
