/*
 * Reads and writes a device's configuration over a command channel, running each operation on a
 * background Task so the UI thread is not blocked. The save path formats each setting as an ASCII
 * command of the form "*<Password>,<code>,<args>#" and sends the commands one by one through
 * TM_WriteDeviceData. It then confirms the save by calling GetDeviceConfig. The read path asks
 * TM_ReadDeviceData for one reply per setting, splits each reply with GetCmdPackage, and fills a
 * single DeviceConfig. IsSaving and IsReading stop a second operation of the same kind from
 * starting while one is running. Both methods report their result through Dispatcher.BeginInvoke,
 * passing false or null on failure.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Management;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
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
        /// Starts an asynchronous save and returns at once. A false return means a save is already
        /// in progress and nothing was started. A true return means only that the Task was started;
        /// the real outcome arrives later through onSetDeviceConfig on the UI thread. Commands are
        /// sent in a fixed order, and the first failed write stops the sequence. Any commands
        /// already written stay applied on the device, so a failure can leave it partly updated.
        /// </summary>
        public bool SetDeviceConfig_TT18_2G_S(DeviceConfig config, Action<bool> onSetDeviceConfig)
        {
            if (this.IsSaving)
            {
                return false;
            }
            // Set before the Task starts, so a second call arriving while this save runs is
            // refused. Every exit path inside the Task clears the flag before posting its result.
            // The last step is the read-back, so the flag stays set until that read's callback
            // fires.
            this.IsSaving = true;

            // The lambda captures config and the callback. The Task runs on the thread pool, so UI
            // objects are reached only through Dispatcher.BeginInvoke.
            new Task(() =>
            {
                // Called on the worker thread before any command string is built, because Task
                // threads do not share the UI thread's setup.
                SetCultureLanguage();

                #region 设置
                try
                {
                    byte[] data = null;

                    // The ID command (002) is sent only when IsFactory is set. Every other command
                    // below is always sent.
                    if (IsFactory)
                    {
                        // With Password P and ID X, the payload is the ASCII bytes of "*P,002,X#".
                        // The command code travels inside the payload text, not in the call
                        // arguments.
                        data = Encoding.ASCII.GetBytes(string.Format("*{0},002,{1}#", this.Password, config.ID));
                        // Every write in this method uses the same 0xCE and 0x10000000 arguments.
                        // Only the payload text tells the commands apart.
                        if (!TM_WriteDeviceData(0xCE, 0x10000000, data))
                        {
                            // Standard failure exit: clear the busy flag, post false to the UI
                            // thread, and return. Returning ends the Task and skips every later
                            // command.
                            this.IsSaving = false;
                            this.Dispatcher.BeginInvoke(new Action(() =>
                            {
                                if (onSetDeviceConfig != null)
                                {
                                    onSetDeviceConfig.Invoke(false);
                                }
                            }));
                            return;
                        }
                    }

                    // Command 005 carries the working mode. The read path reads it back from the
                    // reply at address ...05.
                    data = Encoding.ASCII.GetBytes(string.Format("*{0},005,{1}#", this.Password, config.WorkingMode));
                    if (!TM_WriteDeviceData(0xCE, 0x10000000, data))
                    {
                        this.IsSaving = false;
                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (onSetDeviceConfig != null)
                            {
                                onSetDeviceConfig.Invoke(false);
                            }
                        }));
                        return;
                    }

                    // The device clock is set from UTC, not local time. Each part is two digits
                    // with leading zeros: "yy" gives the last two digits of the year and "HH" is
                    // the 24-hour clock.
                    DateTime dt = DateTime.UtcNow;
                    data = Encoding.ASCII.GetBytes(string.Format("*{0},006,{1},{2},{3},{4},{5},{6}#", this.Password
                        , dt.ToString("yy"), dt.ToString("MM"), dt.ToString("dd"), dt.ToString("HH"), dt.ToString("mm"), dt.ToString("ss")));
                    if (!TM_WriteDeviceData(0xCE, 0x10000000, data))
                    {
                        this.IsSaving = false;
                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (onSetDeviceConfig != null)
                            {
                                onSetDeviceConfig.Invoke(false);
                            }
                        }));
                        return;
                    }

                    // Builds the 7-character extended flag string. It keeps character 0 of Extend,
                    // puts the ACK flag at position 1 and the button-shutdown flag at position 2,
                    // then keeps characters 3 to 6. Example: Extend "1000010" with ACK on and
                    // button off gives "1"+"1"+"0"+"0010" = "1100010". Extend must be at least 7
                    // characters long. A shorter or null Extend throws here, and the outer catch
                    // turns that into a false result.
                    string ext = config.Extend.Substring(0, 1) + (config.IsOpenACK ? "1" : "0") + (config.IsOpenButtonShutdown ? "1" : "0") + config.Extend.Substring(3, 4);

                    data = Encoding.ASCII.GetBytes(string.Format("*{0},008,{1}#", this.Password, ext));
                    if (!TM_WriteDeviceData(0xCE, 0x10000000, data))
                    {
                        this.IsSaving = false;
                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (onSetDeviceConfig != null)
                            {
                                onSetDeviceConfig.Invoke(false);
                            }
                        }));
                        return;
                    }

                    //APN设置
                    string apnset = string.Format("*{0},012,{1}#", this.Password,
                        config.APN);

                    // Command 012 carries only the APN text after the password.
                    data = Encoding.ASCII.GetBytes(apnset);
                    if (!TM_WriteDeviceData(0xCE, 0x10000000, data))
                    {
                        this.IsSaving = false;
                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (onSetDeviceConfig != null)
                            {
                                onSetDeviceConfig.Invoke(false);
                            }
                        }));
                        return;
                    }

                    //dns
                    data = Encoding.ASCII.GetBytes(string.Format("*{0},014,{1},{2},{3}#", this.Password,
                        config.IsEnableDns ? 1 : 0, config.DNS1, config.DNS2));
                    // Command 014 sends the DNS enable flag as 1 or 0, followed by both server
                    // values in that order.
                    if (!TM_WriteDeviceData(0xCE, 0x10000000, data))
                    {
                        this.IsSaving = false;
                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (onSetDeviceConfig != null)
                            {
                                onSetDeviceConfig.Invoke(false);
                            }
                        }));
                        return;
                    }

                    //协议
                    int iptype = System.Text.RegularExpressions.Regex.IsMatch(config.IP, @"^((2[0-4]\d|25[0-5]|[01]?\d\d?)\.){3}(2[0-4]\d|25[0-5]|[01]?\d\d?)$") ? 0 : 1;
                    // Field order is type, host, port. The read of reply ...15 takes the host from
                    // field 2 and the port from field 3.
                    string p = string.Format("*{0},015,{1},{2},{3}#", this.Password, iptype, config.IP, config.Port);

                    data = Encoding.ASCII.GetBytes(p);
                    if (!TM_WriteDeviceData(0xCE, 0x10000000, data))
                    {
                        this.IsSaving = false;
                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (onSetDeviceConfig != null)
                            {
                                onSetDeviceConfig.Invoke(false);
                            }
                        }));
                        return;
                    }

                    // Command 018 carries the Interval value as formatted by string.Format.
                    data = Encoding.ASCII.GetBytes(string.Format("*{0},018,{1}#", this.Password, config.Interval));
                    if (!TM_WriteDeviceData(0xCE, 0x10000000, data))
                    {
                        this.IsSaving = false;
                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (onSetDeviceConfig != null)
                            {
                                onSetDeviceConfig.Invoke(false);
                            }
                        }));
                        return;
                    }

                    // Command 019 carries ProtocolType.
                    data = Encoding.ASCII.GetBytes(string.Format("*{0},019,{1}#", this.Password, config.ProtocolType));
                    if (!TM_WriteDeviceData(0xCE, 0x10000000, data))
                    {
                        this.IsSaving = false;
                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (onSetDeviceConfig != null)
                            {
                                onSetDeviceConfig.Invoke(false);
                            }
                        }));
                        return;
                    }

                    // Command 022 carries APNName and command 023 below carries APNPassword, each
                    // sent as a separate command.
                    data = Encoding.ASCII.GetBytes(string.Format("*{0},022,{1}#", this.Password, config.APNName));
                    if (!TM_WriteDeviceData(0xCE, 0x10000000, data))
                    {
                        this.IsSaving = false;
                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (onSetDeviceConfig != null)
                            {
                                onSetDeviceConfig.Invoke(false);
                            }
                        }));
                        return;
                    }

                    data = Encoding.ASCII.GetBytes(string.Format("*{0},023,{1}#", this.Password, config.APNPassword));
                    if (!TM_WriteDeviceData(0xCE, 0x10000000, data))
                    {
                        this.IsSaving = false;
                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (onSetDeviceConfig != null)
                            {
                                onSetDeviceConfig.Invoke(false);
                            }
                        }));
                        return;
                    }

                    // A non-zero offset turns calibration on by changing the caller's config
                    // object. When both offsets are zero, IsOpenCalibration keeps whatever value
                    // the caller set.
                    if (config.TemperatureCalibration != 0 || config.HumidityCalibration != 0)
                    {
                        config.IsOpenCalibration = true;
                    }
                    // Every value gets an explicit sign: zero or positive values get "+", and
                    // negative values keep the "-" that ToString produces. Examples: 1.5 becomes
                    // "+1.5", 0 becomes "+0", and -0.3 stays "-0.3".
                    string temperatureCalibration = config.TemperatureCalibration >= 0 ? "+" + config.TemperatureCalibration : (config.TemperatureCalibration.ToString() ?? "");
                    string humidityCalibration = config.HumidityCalibration >= 0 ? "+" + config.HumidityCalibration : (config.HumidityCalibration.ToString() ?? "");
                    // Command 050 sends the calibration flag as 1 or 0, then the signed
                    // temperature offset, then the signed humidity offset.
                    data = Encoding.ASCII.GetBytes(string.Format("*{0},050,{1},{2},{3}#", this.Password,
                        (config.IsOpenCalibration ? 1 : 0), temperatureCalibration, humidityCalibration));
                    if (!TM_WriteDeviceData(0xCE, 0x10000000, data))
                    {
                        this.IsSaving = false;
                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (onSetDeviceConfig != null)
                            {
                                onSetDeviceConfig.Invoke(false);
                            }
                        }));
                        return;
                    }

                    // Command 060 sends the flight enable flag as 1 or 0, then InFlight, then
                    // OutFlight.
                    data = Encoding.ASCII.GetBytes(string.Format("*{0},060,{1},{2},{3}#", this.Password, (
                        config.IsEnableFlight ? 1 : 0
                        ), config.InFlight, config.OutFlight));
                    if (!TM_WriteDeviceData(0xCE, 0x10000000, data))
                    {
                        this.IsSaving = false;
                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (onSetDeviceConfig != null)
                            {
                                onSetDeviceConfig.Invoke(false);
                            }
                        }));
                        return;
                    }

                    // After every write succeeds, the configuration is read back. The save counts
                    // as successful only once that read's callback runs. A false return from
                    // GetDeviceConfig is reported as failure straight away, and IsSaving is
                    // cleared at that point.
                    if (!this.GetDeviceConfig(x =>
                    {
                        // The read-back value x is not examined. Success here means the read
                        // completed, not that its values match config.
                        bool isSucceed = true;
                        this.IsSaving = false;
                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (onSetDeviceConfig != null)
                            {
                                onSetDeviceConfig.Invoke(isSucceed);
                            }
                        }));
                    }))
                    {
                        this.IsSaving = false;
                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (onSetDeviceConfig != null)
                            {
                                onSetDeviceConfig.Invoke(false);
                            }
                        }));
                    }
                }
                catch (Exception ex)
                {
                    // Catches any exception in the sequence, for example a too-short Extend. It
                    // logs the exception with the method name and reports false, the same as a
                    // failed write.
                    LogHelper.WriteLog(LogFile.Error, this.GetType().ToString() + " SetDeviceConfig_TT18_2G_S => " + ex.Message);
                    this.IsSaving = false;
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        if (onSetDeviceConfig != null)
                        {
                            onSetDeviceConfig.Invoke(false);
                        }
                    }));
                }
                #endregion
            }).Start();

            // Only means the Task was started. Completion is reported through the callback.
            return true;
        }

        /// <summary>
        /// Starts an asynchronous read of the whole configuration. It returns false, doing nothing,
        /// if a read is already running; otherwise it returns true right after starting the Task.
        /// Each setting is fetched from its own address. The last digits of each address match the
        /// code the save path uses for that setting, for example ...05 for working mode and ...06
        /// for the clock. If a required read fails, or an exception escapes, the callback gets
        /// null. Otherwise it gets config.Clone().
        /// </summary>
        public bool GetDeviceConfig_TT19(Action<DeviceConfig> onGetDeviceConfig)
        {
            if (this.IsReading)
            {
                return false;
            }
            // Stays set until the Task posts its result. Every return inside the Task clears it
            // first.
            this.IsReading = true;

            new Task(() =>
            {
                SetCultureLanguage();

                #region 解析
                try
                {
                    // The config is built from _Device, so fields this method does not read keep
                    // the constructor's values. Its Hardware value later chooses how reply ...15
                    // is split.
                    DeviceConfig config = new DeviceConfig(this._Device);
                    byte[] result = null;
                    string[] rs = null;
                    // Only the four TT19 variants listed here read the alarm limits at ...03. For
                    // any other DType these alarm lists and AlarmInterval keep their constructed
                    // values.
                    if (_Device.DType == DeviceType.TT19
                        || _Device.DType == DeviceType.TT19SI
                        || _Device.DType == DeviceType.TT19EX
                        || _Device.DType == DeviceType.TT19SE
                        )
                    {
                        // Each read gets a new buffer sized for its reply (50, 64 or 100 bytes).
                        // The buffer is passed by ref to TM_ReadDeviceData.
                        result = new byte[50];
                        // The address is the hex string turned into an int by BytesUtil. All reads
                        // use the same 0xEC argument.
                        if (!TM_ReadDeviceData(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000003")), ref result))
                        {
                            this.IsReading = false;
                            this.Dispatcher.BeginInvoke(new Action(() =>
                            {
                                if (onGetDeviceConfig != null)
                                {
                                    onGetDeviceConfig.Invoke(null);
                                }
                            }));
                            return;
                        }
                        // The whole buffer is decoded as ASCII, including any bytes the reply did
                        // not fill, and then split into fields by GetCmdPackage. Each step checks
                        // for an exact field count. A reply with a different count is skipped
                        // silently and its fields keep their current values.
                        rs = GetCmdPackage(Encoding.ASCII.GetString(result, 0, result.Length));
                        if (rs != null && rs.Length == 6)
                        {
                            // In each threshold pair the reply gives the high limit first. With
                            // fields 1 to 5 equal to 30, -10, 80, 20 and 5, temperature gets H=30
                            // and L=-10, humidity gets H=80 and L=20, and AlarmInterval becomes 5.
                            config.TemperatureAlarmList0 = new List<AlarmSetting>()
                            {
                                 new AlarmSetting()
                                 {
                                     L=rs[2].ToDouble(),
                                     H=rs[1].ToDouble()
                                 }
                            };
                            config.HumidityAlarmList0 = new List<AlarmSetting>()
                            {
                                 new AlarmSetting()
                                 {
                                     L=rs[4].ToDouble(),
                                     H=rs[3].ToDouble()
                                 }
                            };

                            // There is no inner try here. A non-numeric interval makes
                            // Convert.ToInt32 throw, and the outer catch ends the whole read with
                            // null.
                            config.AlarmInterval = Convert.ToInt32(rs[5]);
                        }



                    }
                    // Reads without an inner try abort the whole read on failure. Parse errors
                    // inside an inner try are ignored, leaving that one field unchanged.
                    result = new byte[50];
                    if (!TM_ReadDeviceData(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000005")), ref result))
                    {
                        this.IsReading = false;
                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (onGetDeviceConfig != null)
                            {
                                onGetDeviceConfig.Invoke(null);
                            }
                        }));
                        return;
                    }
                    rs = GetCmdPackage(Encoding.ASCII.GetString(result, 0, result.Length));
                    if (rs != null && rs.Length == 2)
                    {
                        try
                        {
                            // Convert.ToInt32 throws on non-numeric text. The empty catch keeps
                            // the read going with WorkingMode unchanged.
                            config.WorkingMode = Convert.ToInt32(rs[1]);
                        }
                        catch (Exception) { }
                    }
                    result = new byte[50];
                    if (!TM_ReadDeviceData(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000006")), ref result))
                    {
                        this.IsReading = false;
                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (onGetDeviceConfig != null)
                            {
                                onGetDeviceConfig.Invoke(null);
                            }
                        }));
                        return;
                    }
                    rs = GetCmdPackage(Encoding.ASCII.GetString(result, 0, result.Length));
                    // Seven fields: the reply's code, then year, month, day, hour, minute and
                    // second, each as written by command 006.
                    if (rs != null && rs.Length == 7)
                    {
                        try
                        {
                            // Each part goes through Convert.ToInt32, which drops leading zeros
                            // ("07" becomes 7). The parts are joined as "y/M/d H:m:s" and parsed
                            // by Convert.ToDateTime using the current culture. The result is
                            // passed to DateTimeUtil.GetUTCTimestamp. A parse failure leaves
                            // DeviceDateTime unchanged.
                            config.DeviceDateTime = DateTimeUtil.GetUTCTimestamp(Convert.ToDateTime(Convert.ToInt32(rs[1]).ToString() + "/" + Convert.ToInt32(rs[2]).ToString() + "/" + Convert.ToInt32(rs[3]).ToString() + " " + Convert.ToInt32(rs[4]).ToString() + ":" + Convert.ToInt32(rs[5]).ToString() + ":" + Convert.ToInt32(rs[6]).ToString()));
                        }
                        catch (Exception) { }
                    }
                    result = new byte[50];
                    if (!TM_ReadDeviceData(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000008")), ref result))
                    {
                        this.IsReading = false;
                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (onGetDeviceConfig != null)
                            {
                                onGetDeviceConfig.Invoke(null);
                            }
                        }));
                        return;
                    }
                    rs = GetCmdPackage(Encoding.ASCII.GetString(result, 0, result.Length));
                    // Fields 1 to 7 are joined into Extend, the same 7-character string the save
                    // path edits at positions 1 and 2. Example: fields "1","1","0","0","0","1","0"
                    // give Extend "1100010", ACK on, button shutdown off and TemperatureUnit 0.
                    if (rs != null && rs.Length == 8)
                    {
                        try
                        {
                            config.IsOpenACK = rs[2] == "1" ? true : false;
                            config.IsOpenButtonShutdown = rs[3] == "1" ? true : false;
                            // Only the text "1" gives unit 1. Any other value gives 0.
                            config.TemperatureUnit = rs[5] == "1" ? 1 : 0;
                            config.Extend = rs[1] + rs[2] + rs[3] + rs[4] + rs[5] + rs[6] + rs[7];
                        }
                        catch (Exception) { }
                    }

                    result = new byte[64];
                    if (!TM_ReadDeviceData(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000012")), ref result))
                    {
                        this.IsReading = false;
                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (onGetDeviceConfig != null)
                            {
                                onGetDeviceConfig.Invoke(null);
                            }
                        }));
                        return;
                    }
                    rs = GetCmdPackage(Encoding.ASCII.GetString(result, 0, result.Length));
                    // The reply has four fields: APN type, authentication type and APN text. A bad
                    // number in the first two skips the assignments that follow it.
                    if (rs != null && rs.Length == 4)
                    {
                        try
                        {
                            config.APNType = Convert.ToInt32(rs[1]);
                            config.APNAuthType = Convert.ToInt32(rs[2]);
                            config.APN = rs[3];
                        }
                        catch (Exception) { }
                    }
                    // This reply uses a larger buffer. It carries APNName and APNPassword as
                    // fields 1 and 2.
                    result = new byte[100];
                    if (!TM_ReadDeviceData(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000013")), ref result))
                    {
                        this.IsReading = false;
                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (onGetDeviceConfig != null)
                            {
                                onGetDeviceConfig.Invoke(null);
                            }
                        }));
                        return;
                    }

                    rs = GetCmdPackage(Encoding.ASCII.GetString(result, 0, result.Length));
                    if (rs != null && rs.Length == 3)
                    {
                        try
                        {
                            config.APNName = rs[1];
                            config.APNPassword = rs[2];
                        }
                        catch (Exception) { }
                    }

                    result = new byte[50];
                    if (!TM_ReadDeviceData(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000014")), ref result))
                    {
                        this.IsReading = false;
                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (onGetDeviceConfig != null)
                            {
                                onGetDeviceConfig.Invoke(null);
                            }
                        }));
                        return;
                    }
                    rs = GetCmdPackage(Encoding.ASCII.GetString(result, 0, result.Length));
                    // DNS enabled only when field 1 is exactly "1". Fields 2 and 3 go to DNS1 and
                    // DNS2 in the same order as command 014.
                    if (rs != null && rs.Length == 4)
                    {
                        try
                        {
                            config.IsEnableDns = (rs[1] == "1" ? true : false);
                            config.DNS1 = rs[2];
                            config.DNS2 = rs[3];
                        }
                        catch (Exception) { }
                    }


                    // The network fields are cleared before the ...15 read, which is optional. If
                    // that read fails or its reply is too short, the result shows an empty host
                    // and port 0 rather than earlier values. HttpUrl is not cleared here.
                    config.IP = "";
                    config.Port = 0;
                    config.MqttUserName = "";
                    config.MqttPassword = "";
                    config.MqttPublishTopic = "";
                    config.MqttSubscribeTopic = "";

                    result = new byte[100];
                    // Unlike most reads, a failure here does not abort. The read continues with
                    // the cleared values.
                    if (TM_ReadDeviceData(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000015")), ref result))
                    {
                        rs = GetCmdPackage(Encoding.ASCII.GetString(result, 0, result.Length));
                        if (rs != null)
                        {
                            try
                            {
                                // Hardware is matched without regard to case, and HTTP is checked
                                // before MQTT. A value containing both takes the HTTP branch. HTTP
                                // and plain layouts need at least 4 fields; the MQTT layout needs
                                // at least 6 because it adds user name and password.
                                if (config.Hardware.ToUpper().Contains("HTTP"))
                                {
                                    if (rs.Length >= 4)
                                    {
                                        config.HttpUrl = rs[2];
                                        config.Port = Convert.ToInt32(rs[3]);
                                    }
                                }
                                else if (config.Hardware.ToUpper().Contains("MQTT"))
                                {
                                    if (rs.Length >= 6)
                                    {
                                        config.IP = rs[2];
                                        config.Port = Convert.ToInt32(rs[3]);
                                        config.MqttUserName = rs[4];
                                        config.MqttPassword = rs[5];
                                    }
                                }
                                else
                                {
                                    if (rs.Length >= 4)
                                    {
                                        config.IP = rs[2];
                                        config.Port = Convert.ToInt32(rs[3]);
                                    }
                                }

                            }
                            catch (Exception) { }
                        }
                    }

                    // Topics are read only for MQTT hardware, and this read is optional too. On
                    // failure the topics stay at the empty values set above.
                    if (config.Hardware.ToUpper().Contains("MQTT"))
                    {
                        result = new byte[64];
                        if (TM_ReadDeviceData(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000016")), ref result))
                        {
                            rs = GetCmdPackage(Encoding.ASCII.GetString(result, 0, result.Length));

                            if (rs != null && rs.Length >= 3)
                            {
                                try
                                {
                                    config.MqttPublishTopic = rs[1];
                                    config.MqttSubscribeTopic = rs[2];
                                }
                                catch (Exception) { }
                            }
                        }
                    }

                    result = new byte[50];
                    if (!TM_ReadDeviceData(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000018")), ref result))
                    {
                        this.IsReading = false;
                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (onGetDeviceConfig != null)
                            {
                                onGetDeviceConfig.Invoke(null);
                            }
                        }));
                        return;
                    }
                    rs = GetCmdPackage(Encoding.ASCII.GetString(result, 0, result.Length));
                    // Field 1 becomes Interval, matching command 018. A bad number is ignored and
                    // the field stays unchanged.
                    if (rs != null && rs.Length == 2)
                    {
                        try
                        {
                            config.Interval = Convert.ToInt32(rs[1]);
                        }
                        catch (Exception) { }
                    }

                    result = new byte[50];
                    if (!TM_ReadDeviceData(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000019")), ref result))
                    {
                        this.IsReading = false;
                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (onGetDeviceConfig != null)
                            {
                                onGetDeviceConfig.Invoke(null);
                            }
                        }));
                        return;
                    }
                    rs = GetCmdPackage(Encoding.ASCII.GetString(result, 0, result.Length));
                    // Field 1 becomes ProtocolType, matching command 019.
                    if (rs != null && rs.Length == 2)
                    {
                        try
                        {
                            config.ProtocolType = Convert.ToInt32(rs[1]);
                        }
                        catch (Exception) { }
                    }
                    result = new byte[50];
                    if (!TM_ReadDeviceData(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000022")), ref result))
                    {
                        this.IsReading = false;
                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (onGetDeviceConfig != null)
                            {
                                onGetDeviceConfig.Invoke(null);
                            }
                        }));
                        return;
                    }
                    rs = GetCmdPackage(Encoding.ASCII.GetString(result, 0, result.Length));
                    if (rs != null && rs.Length == 3)
                    {
                        config.LightAlarmList = new List<AlarmSetting>()
                        {
                             new AlarmSetting()
                             {
                                 L=rs[2].ToDouble(),
                                 H=rs[1].ToDouble()
                             }
                        };
                    }

                    result = new byte[50];
                    if (!TM_ReadDeviceData(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000023")), ref result))
                    {
                        this.IsReading = false;
                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (onGetDeviceConfig != null)
                            {
                                onGetDeviceConfig.Invoke(null);
                            }
                        }));
                        return;
                    }
                    rs = GetCmdPackage(Encoding.ASCII.GetString(result, 0, result.Length));
                    // The vibration setting has only a high limit. L is left at its default.
                    if (rs != null && rs.Length == 2)
                    {
                        config.VibrationAlarmlist = new List<AlarmSetting>()
                        {
                             new AlarmSetting()
                             {
                                 H=rs[1].ToDouble()
                             }
                        };
                    }
                    result = new byte[50];
                    if (!TM_ReadDeviceData(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000050")), ref result))
                    {
                        this.IsReading = false;
                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (onGetDeviceConfig != null)
                            {
                                onGetDeviceConfig.Invoke(null);
                            }
                        }));
                        return;
                    }
                    rs = GetCmdPackage(Encoding.ASCII.GetString(result, 0, result.Length));
                    // The reply has four fields: calibration flag, temperature offset and humidity
                    // offset. Any failure in this block is logged with the raw reply text.
                    if (rs != null && rs.Length == 4)
                    {
                        try
                        {
                            config.IsOpenCalibration = (rs[1].Trim() == "1" ? true : false);



                            // Each offset drops its first character (the sign) and its last
                            // character before conversion. A leading "-" makes the value negative.
                            // Example: "-0.3U", with U being any trailing character, gives -0.3,
                            // and "+1.5U" gives 1.5.
                            string temp = rs[2].Trim();
                            if (temp.Substring(0, 1) == "-")
                            {
                                config.TemperatureCalibration = temp.Substring(1, temp.Length - 2).ToDouble() * -1;
                            }
                            else
                            {
                                config.TemperatureCalibration = temp.Substring(1, temp.Length - 2).ToDouble();
                            }

                            string hum = rs[3].Trim();
                            if (hum.Substring(0, 1) == "-")
                            {
                                config.HumidityCalibration = hum.Substring(1, hum.Length - 2).ToDouble() * -1;
                            }
                            else
                            {
                                config.HumidityCalibration = hum.Substring(1, hum.Length - 2).ToDouble();
                            }
                        }
                        catch (Exception e)
                        {
                            // The log records the whole raw buffer, so unused trailing bytes
                            // appear in the log too.
                            LogHelper.WriteLog(LogFile.Error, "ERROR 050 =>" + Encoding.ASCII.GetString(result, 0, result.Length));
                        }
                    }

                    // Only TT19EX and TT19SE read a second calibration value (...52) and a second
                    // temperature alarm (...54). Other types skip both, and neither read is
                    // required for them.
                    if (_Device.DType == DeviceType.TT19EX || _Device.DType == DeviceType.TT19SE
                        )
                    {
                        result = new byte[50];
                        if (!TM_ReadDeviceData(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000052")), ref result))
                        {
                            this.IsReading = false;
                            this.Dispatcher.BeginInvoke(new Action(() =>
                            {
                                if (onGetDeviceConfig != null)
                                {
                                    onGetDeviceConfig.Invoke(null);
                                }
                            }));
                            return;
                        }
                        rs = GetCmdPackage(Encoding.ASCII.GetString(result, 0, result.Length));
                        // The reply has three fields: flag and a single temperature offset, parsed
                        // with the same sign and trim rule as reply ...50.
                        if (rs != null && rs.Length == 3)
                        {
                            try
                            {
                                config.IsOpenCalibration1 = (rs[1].Trim() == "1" ? true : false);



                                string temp = rs[2].Trim();
                                if (temp.Substring(0, 1) == "-")
                                {
                                    config.TemperatureCalibration1 = temp.Substring(1, temp.Length - 2).ToDouble() * -1;
                                }
                                else
                                {
                                    config.TemperatureCalibration1 = temp.Substring(1, temp.Length - 2).ToDouble();
                                }

                            }
                            catch (Exception e)
                            {
                                LogHelper.WriteLog(LogFile.Error, "ERROR 052 =>" + Encoding.ASCII.GetString(result, 0, result.Length));
                            }
                        }
                        result = new byte[50];
                        if (!TM_ReadDeviceData(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000054")), ref result))
                        {
                            this.IsReading = false;
                            this.Dispatcher.BeginInvoke(new Action(() =>
                            {
                                if (onGetDeviceConfig != null)
                                {
                                    onGetDeviceConfig.Invoke(null);
                                }
                            }));
                            return;
                        }

                        rs = GetCmdPackage(Encoding.ASCII.GetString(result, 0, result.Length));
                        // This reply carries the second temperature alarm, high limit then low
                        // limit, plus its own interval in field 3. A non-numeric interval throws
                        // outside an inner try and aborts the read with null.
                        if (rs != null && rs.Length == 4)
                        {
                            config.TemperatureAlarmList1 = new List<AlarmSetting>()
                            {
                                 new AlarmSetting()
                                 {
                                     L=rs[2].ToDouble(),
                                     H=rs[1].ToDouble()
                                 }
                            };

                            config.AlarmInterval1 = Convert.ToInt32(rs[3]);
                        }
                    }


                    result = new byte[50];
                    if (!TM_ReadDeviceData(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000060")), ref result))
                    {
                        this.IsReading = false;
                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (onGetDeviceConfig != null)
                            {
                                onGetDeviceConfig.Invoke(null);
                            }
                        }));
                        return;
                    }
                    rs = GetCmdPackage(Encoding.ASCII.GetString(result, 0, result.Length));
                    // The reply carries the flight flag ("1" means on), then InFlight and
                    // OutFlight, matching command 060. A parse error is logged and the earlier
                    // values are kept.
                    if (rs != null && rs.Length == 4)
                    {
                        try
                        {
                            config.IsEnableFlight = rs[1] == "1" ? true : false;
                            config.InFlight = Convert.ToInt32(rs[2]);
                            config.OutFlight = Convert.ToInt32(rs[3]);
                        }
                        catch (Exception e)
                        {
                            LogHelper.WriteLog(LogFile.Error, "ERROR 060 =>" + Encoding.ASCII.GetString(result, 0, result.Length));
                        }
                    }

                    result = new byte[50];
                    if (!TM_ReadDeviceData(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000070")), ref result))
                    {
                        this.IsReading = false;
                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (onGetDeviceConfig != null)
                            {
                                onGetDeviceConfig.Invoke(null);
                            }
                        }));
                        return;
                    }
                    rs = GetCmdPackage(Encoding.ASCII.GetString(result, 0, result.Length));
                    if (rs != null && rs.Length == 2)
                    {
                        try
                        {
                            // Field 1 becomes MultiplePackagesCount. A bad number is ignored.
                            config.MultiplePackagesCount = Convert.ToInt32(rs[1]);
                        }
                        catch (Exception) { }
                    }

                    //GPS
                    result = new byte[50];
                    if (!TM_ReadDeviceData(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000201")), ref result))
                    {
                        this.IsReading = false;
                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (onGetDeviceConfig != null)
                            {
                                onGetDeviceConfig.Invoke(null);
                            }
                        }));
                        return;
                    }
                    rs = GetCmdPackage(Encoding.ASCII.GetString(result, 0, result.Length));
                    // Field 1 becomes GpsOpenTime. There is no inner try, so non-numeric text
                    // aborts the whole read through the outer catch.
                    if (rs != null && rs.Length == 2)
                    {
                        config.GpsOpenTime = Convert.ToInt32(rs[1]);
                    }
                    // The flag is cleared before posting, so a new read can start as soon as the
                    // callback runs. The callback receives config.Clone(), not the instance this
                    // Task filled.
                    this.IsReading = false;
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        if (onGetDeviceConfig != null)
                        {
                            onGetDeviceConfig.Invoke((DeviceConfig)config.Clone());
                        }
                    }));

                }
                catch (Exception ex)
                {
                    // Logs the exception with the method name and reports null, just as a failed
                    // required read does.
                    LogHelper.WriteLog(LogFile.Error, this.GetType().ToString() + " GetDeviceConfig_TT19 => " + ex.Message);
                    this.IsReading = false;
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        if (onGetDeviceConfig != null)
                        {
                            onGetDeviceConfig.Invoke(null);
                        }
                    }));
                }
                #endregion
            }).Start();

            // Only means the Task was started. The configuration, or null, arrives through the
            // callback.
            return true;
        }
    }
}
