/*
 * Both methods run the device exchange on a background task and report the outcome through a
 * callback that is posted to the window's Dispatcher. SetDeviceConfig_WF builds ASCII commands of
 * the form "*Password,code,fields#" and writes them in a fixed order with TM_WriteDeviceData. It
 * stops at the first failed write, and after the last write it calls GetDeviceConfig to read the
 * settings back before it reports success. GetDeviceConfig_TT18_2G_S reads one reply per setting
 * with TM_ReadDeviceData, splits each reply with GetCmdPackage and fills a DeviceConfig. IsSaving
 * and IsReading block a second call while one is running, and each is cleared on the worker thread
 * just before its callback is queued.
 */
using Models;
using System;
using System.IO.Ports;
using System.Management;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using TZONE.USBLibrary;
using UsbConfig.GUI;
using UsbConfig.Model;
using UsbConfig.View;

namespace UsbConfig
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Read for its DType, which picks the device-specific commands in the write path; the read
        /// path also passes it to the DeviceConfig constructor.
        /// </summary>
        public Device _Device;
        /// <summary>
        /// Set on the calling thread when a read starts and cleared on the worker thread before the
        /// callback is posted; while it is true, GetDeviceConfig_TT18_2G_S returns false at once.
        /// </summary>
        public bool IsReading = false;
        /// <summary>
        /// Re-entry guard for SetDeviceConfig_WF, handled the same way as IsReading.
        /// </summary>
        public bool IsSaving = false;
        /// <summary>
        /// When true, the write sequence begins with an extra command 002 that carries config.ID.
        /// </summary>
        public bool IsFactory = false;
        /// <summary>
        /// Inserted as the first field of every write command; the read path does not use it.
        /// </summary>
        public string Password = string.Empty;

        /// <summary>
        /// Set config WF501
        /// </summary>
        /// <param name="config"></param>
        /// <param name="onSetDeviceConfig"></param>
        /// <returns></returns>
        public bool SetDeviceConfig_WF(DeviceConfig config, Action<bool> onSetDeviceConfig)
        {
            // A save is already running, so the method returns false and never invokes
            // onSetDeviceConfig for this call.
            if (IsSaving)
            {
                return false;
            }
            // The flag is set before the task is created, so a second call made straight after
            // this one is already rejected.
            IsSaving = true;
            // Each block below writes one command and, if the write fails, clears IsSaving, posts
            // false to the callback and ends the task, so later settings are not sent.
            var task = new Task(() =>
            {
                // Runs on the worker thread before any strings are formatted.
                SetCultureLanguage();
                try
                {
                    byte[] cmd = null;

                    //Factory
                    if (IsFactory)
                    {
                        // For example, Password "p" and ID "7" give the bytes of "*p,002,7#".
                        cmd = Encoding.ASCII.GetBytes(string.Format("*{0},002,{1}#", Password, config.ID));
                        // Every write in this method uses the same opcode 0xCE and address
                        // 0x10000000; only the command text changes.
                        if (!this.TM_WriteDeviceData(0xCE, 0x10000000, cmd))
                        {
                            IsSaving = false;
                            this.Dispatcher.BeginInvoke(new Action(() =>
                            {
                                if (onSetDeviceConfig != null)
                                {
                                    onSetDeviceConfig(false);
                                }
                            }));
                            return;
                        }
                    }

                    //Temperature/humidity alarm and alarm interval
                    if (_Device.DType == DeviceType.WF501B || _Device.DType == DeviceType.WF502B || _Device.DType == DeviceType.WF503B || _Device.DType == DeviceType.WF503C)
                    {
                        // For these four models the command carries temperature high/low, humidity
                        // high/low and the alarm interval. Only element 0 of each list is sent, so
                        // an empty list throws and the outer catch reports false.
                        cmd = Encoding.ASCII.GetBytes(string.Format("*{0},003,{1},{2},{3},{4},{5}#", Password, config.TemperatureAlarmList0[0].H, config.TemperatureAlarmList0[0].L, config.HumidityAlarmList0[0].H, config.HumidityAlarmList0[0].L, config.AlarmInterval));
                    }
                    else
                    {
                        // Other models leave the two humidity fields empty, for example
                        // "*p,003,30,-10,,,5#", so the interval stays in the sixth field.
                        cmd = Encoding.ASCII.GetBytes(string.Format("*{0},003,{1},{2},,,{3}#", Password, config.TemperatureAlarmList0[0].H, config.TemperatureAlarmList0[0].L, config.AlarmInterval));
                    }
                    if (!this.TM_WriteDeviceData(0xCE, 0x10000000, cmd))
                    {
                        IsSaving = false;
                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (onSetDeviceConfig != null)
                            {
                                onSetDeviceConfig(false);
                            }
                        }));
                        return;
                    }

                    //Set device appcalendar
                    DateTime now = DateTime.UtcNow;
                    // Sends the PC's current UTC time as two-digit fields "yy,MM,dd,HH,mm,ss",
                    // each zero-padded by the format strings, so the device clock is set on every
                    // save.
                    cmd = Encoding.ASCII.GetBytes(string.Format("*{0},006,{1},{2},{3},{4},{5},{6}#", Password, now.ToString("yy"), now.ToString("MM"), now.ToString("dd"), now.ToString("HH"), now.ToString("mm"), now.ToString("ss")));
                    if (!this.TM_WriteDeviceData(0xCE, 0x10000000, cmd))
                    {
                        IsSaving = false;
                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (onSetDeviceConfig != null)
                            {
                                onSetDeviceConfig(false);
                            }
                        }));
                        return;
                    }

                    //Ack ,Unit, and Button
                    string extend = config.Extend.Substring(0, 1) + (config.IsOpenACK ? "1" : "0") + (config.TemperatureUnit == 1 ? "1" : "0") + config.Extend.Substring(3, 4);
                    // extend keeps character 0 and characters 3 to 6 of config.Extend, and puts
                    // the ACK flag at position 1 and the unit flag at position 2 (1 when
                    // TemperatureUnit is 1). For example, Extend "0000000" with ACK on and unit 0
                    // gives "0100000". An Extend shorter than 7 characters makes Substring throw,
                    // and the outer catch reports false.
                    cmd = Encoding.ASCII.GetBytes(string.Format("*{0},008,{1}#", Password, extend));
                    if (!this.TM_WriteDeviceData(0xCE, 0x10000000, cmd))
                    {
                        IsSaving = false;
                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (onSetDeviceConfig != null)
                            {
                                onSetDeviceConfig(false);
                            }
                        }));
                        return;
                    }

                    //Set co2 alarm
                    if (_Device.DType == DeviceType.WF503C)
                    {
                        // Only the WF503C gets the CO2 command. It sends the high and low limits
                        // from element 0 of CO2Alarmlist and always sends 1 as the last field.
                        cmd = Encoding.ASCII.GetBytes(string.Format("*{0},013,{1},{2},{3}#", Password, config.CO2Alarmlist[0].H, config.CO2Alarmlist[0].L, 1));
                        if (!this.TM_WriteDeviceData(0xCE, 0x10000000, cmd))
                        {
                            IsSaving = false;
                            this.Dispatcher.BeginInvoke(new Action(() =>
                            {
                                if (onSetDeviceConfig != null)
                                {
                                    onSetDeviceConfig(false);
                                }
                            }));
                            return;
                        }
                    }

                    //Protocol type
                    cmd = Encoding.ASCII.GetBytes(string.Format("*{0},019,{1}#", Password, config.ProtocolType));
                    // The protocol type is written before the server address below, which sends
                    // HttpUrl instead of IP when ProtocolType is 2.
                    if (!this.TM_WriteDeviceData(0xCE, 0x10000000, cmd))
                    {
                        IsSaving = false;
                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (onSetDeviceConfig != null)
                            {
                                onSetDeviceConfig(false);
                            }
                        }));
                        return;
                    }

                    //IP
                    string mm = string.Format("*{0},015,{1},{2},{3}#", Password, Regex.IsMatch(config.IP, @"^((2[0-4]\d|25[0-5]|[01]?\d\d?)\.){3}(2[0-4]\d|25[0-5]|[01]?\d\d?)$") ? 0 : 1, config.ProtocolType == 2 ? config.HttpUrl : config.IP, config.Port);
                    cmd = Encoding.ASCII.GetBytes(mm);
                    if (!this.TM_WriteDeviceData(0xCE, 0x10000000, cmd))
                    {
                        IsSaving = false;
                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (onSetDeviceConfig != null)
                            {
                                onSetDeviceConfig(false);
                            }
                        }));
                        return;
                    }

                    //Interval
                    cmd = Encoding.ASCII.GetBytes(string.Format("*{0},018,{1}#", Password, config.Interval));
                    // Command 018 sends the upload interval.
                    if (!this.TM_WriteDeviceData(0xCE, 0x10000000, cmd))
                    {
                        IsSaving = false;
                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (onSetDeviceConfig != null)
                            {
                                onSetDeviceConfig(false);
                            }
                        }));
                        return;
                    }

                    //WiFi
                    cmd = Encoding.ASCII.GetBytes(string.Format("*{0},020,{1},{2}#", Password, config.WiFi, config.WiFiPassword));
                    // Command 020 sends the WiFi network name and its password.
                    if (!this.TM_WriteDeviceData(0xCE, 0x10000000, cmd))
                    {
                        IsSaving = false;
                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (onSetDeviceConfig != null)
                            {
                                onSetDeviceConfig(false);
                            }
                        }));
                        return;
                    }

                    //IP setting
                    cmd = Encoding.ASCII.GetBytes(string.Format("*{0},021,{1},{2},{3},{4}#", Password, config.DHCPIPType, config.IPAddress, config.SubnetMask, config.GatewayAddress));
                    // Command 021 sends the address mode (DHCPIPType), followed by the static
                    // address, subnet mask and gateway as they are stored.
                    if (!this.TM_WriteDeviceData(0xCE, 0x10000000, cmd))
                    {
                        IsSaving = false;
                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (onSetDeviceConfig != null)
                            {
                                onSetDeviceConfig(false);
                            }
                        }));
                        return;
                    }

                    //DNS setting
                    cmd = Encoding.ASCII.GetBytes(string.Format("*{0},022,{1},{2},{3}#", Password, config.IsEnableDns ? "1" : "0", config.DNS1, config.DNS2));
                    // DNS is sent as an enable flag, "1" or "0", followed by two server addresses.
                    if (!this.TM_WriteDeviceData(0xCE, 0x10000000, cmd))
                    {
                        IsSaving = false;
                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (onSetDeviceConfig != null)
                            {
                                onSetDeviceConfig(false);
                            }
                        }));
                        return;
                    }

                    //Bzgs Live-time
                    cmd = Encoding.ASCII.GetBytes(string.Format("*{0},036,{1}#", Password, config.BuzzeringTime));
                    // Command 036 sends BuzzeringTime.
                    if (!this.TM_WriteDeviceData(0xCE, 0x10000000, cmd))
                    {
                        IsSaving = false;
                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (onSetDeviceConfig != null)
                            {
                                onSetDeviceConfig(false);
                            }
                        }));
                        return;
                    }


                    //Multiple Packages
                    if (_Device.DType == DeviceType.WF502 || _Device.DType == DeviceType.WF502B || _Device.DType == DeviceType.WF503L || _Device.DType == DeviceType.WF503B || _Device.DType == DeviceType.WF503C)
                    {
                        // The package count is written only for the five models in this check;
                        // other models skip it.
                        cmd = Encoding.ASCII.GetBytes(string.Format("*{0},070,{1}#", Password, config.MultiplePackagesCount));
                        if (!this.TM_WriteDeviceData(0xCE, 0x10000000, cmd))
                        {
                            IsSaving = false;
                            this.Dispatcher.BeginInvoke(new Action(() =>
                            {
                                if (onSetDeviceConfig != null)
                                {
                                    onSetDeviceConfig(false);
                                }
                            }));
                            return;
                        }
                    }

                    //TOffset and HOffset
                    if (config.TemperatureCalibration != 0.0 || config.HumidityCalibration != 0.0)
                    {
                        // A nonzero offset turns calibration on in the caller's config object, so
                        // the flag sent below is 1 even when IsOpenCalibration was false. Offsets
                        // of zero leave the flag as it was.
                        config.IsOpenCalibration = true;
                    }
                    // Non-negative values get an explicit "+", and negative values already carry
                    // "-" from ToString. For example, 1.5 gives "+1.5", 0 gives "+0" and -0.3
                    // gives "-0.3". The decimal separator comes from the thread's current culture.
                    string t = config.TemperatureCalibration >= 0 ? "+" + config.TemperatureCalibration.ToString() : config.TemperatureCalibration.ToString();
                    string h = config.HumidityCalibration >= 0 ? "+" + config.HumidityCalibration.ToString() : config.HumidityCalibration.ToString();
                    // For example, calibration on with offsets 1.5 and -2 gives
                    // "*p,050,1,+1.5,-2#".
                    cmd = Encoding.ASCII.GetBytes(string.Format("*{0},050,{1},{2},{3}#", Password, config.IsOpenCalibration ? 1 : 0, t, h));
                    if (!this.TM_WriteDeviceData(0xCE, 0x10000000, cmd))
                    {
                        IsSaving = false;
                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (onSetDeviceConfig != null)
                            {
                                onSetDeviceConfig(false);
                            }
                        }));
                        return;
                    }

                    //Get成功后再关闭
                    if (!GetDeviceConfig((newconfig) =>
                    {
                        // The save counts as complete only after the read-back callback runs; the
                        // config it receives is not inspected, so success is reported whenever
                        // GetDeviceConfig calls back.
                        bool isSucceed = true;

                        //返回结果
                        IsSaving = false;
                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (onSetDeviceConfig != null)
                            {
                                onSetDeviceConfig(isSucceed);
                            }
                        }));
                    }))
                    {
                        // GetDeviceConfig returned false, which means it did not start the read,
                        // so the save is reported as failed.
                        this.IsSaving = false;
                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (onSetDeviceConfig != null)
                            {
                                onSetDeviceConfig(false);
                            }
                        }));
                    }
                    // Returning here skips the failure report after the catch, because either the
                    // read-back callback or the block above has already settled the result.
                    return;
                }
                catch (Exception ex)
                {
                    // Any exception, such as an empty alarm list or a short Extend, is logged
                    // here, and control falls through to report false.
                    LogHelper.WriteLog(LogFile.Error, this.GetType().ToString() + " SetDeviceConfig_WF501 => " + ex.Message);
                }

                //返回结果
                IsSaving = false;
                // Reached only after an exception, so the callback always receives false on this
                // path.
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (onSetDeviceConfig != null)
                    {
                        onSetDeviceConfig(false);
                    }
                }));
            });
            // The task is started here, and the caller learns the real outcome only through
            // onSetDeviceConfig.
            task.Start();
            // true means only that the background save was started, not that the device accepted
            // the settings.
            return true;
        }


        /// <summary>
        /// Get config of TT18/2G_S
        /// </summary>
        /// <param name="onGetDeviceConfig"></param>
        /// <returns></returns>
        public bool GetDeviceConfig_TT18_2G_S(Action<DeviceConfig> onGetDeviceConfig)
        {
            // A read is already running, so the method returns false without queuing a callback.
            if (IsReading)
            {
                return false;
            }
            // Cleared again before every callback this task posts, whether it posts the config or
            // null.
            IsReading = true;
            var task = new Task(() =>
            {
                SetCultureLanguage();
                try
                {
                    // Starts from the defaults that DeviceConfig sets for this device, and any
                    // reply that cannot be parsed leaves that field at its default.
                    DeviceConfig config = new DeviceConfig(_Device);

                    byte[] data;

                    //Working Mode
                    data = new byte[50];
                    // Each setting is read with opcode 0xEC from an address made from "030000"
                    // plus a two-digit code that matches the command numbers used by the write
                    // path, here 05. Any failed read ends the task and passes null to the
                    // callback.
                    if (!this.TM_ReadDeviceData(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000005")), ref data))
                    {
                        IsReading = false;
                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (onGetDeviceConfig != null)
                            {
                                onGetDeviceConfig(null);
                            }
                        }));
                        return;
                    }
                    // The whole buffer is decoded, including any unused bytes after the reply, and
                    // GetCmdPackage turns the text into fields. Element 0 is not used by any parse
                    // below.
                    string[] ls = GetCmdPackage(Encoding.ASCII.GetString(data, 0, data.Length));
                    // A field is parsed only when the reply has exactly the expected number of
                    // parts; any other count leaves the default and reading continues.
                    if (ls != null && ls.Length == 2)
                    {
                        try
                        {
                            // The empty catch blocks in this method drop parse errors, so one
                            // malformed reply does not stop the remaining reads.
                            config.WorkingMode = Convert.ToInt32(ls[1]);
                        }
                        catch (Exception ex) { }
                    }

                    //Date/Time
                    data = new byte[50];
                    // Code 06 returns the device clock as six numeric fields after element 0.
                    if (!this.TM_ReadDeviceData(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000006")), ref data))
                    {
                        IsReading = false;
                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (onGetDeviceConfig != null)
                            {
                                onGetDeviceConfig(null);
                            }
                        }));
                        return;
                    }
                    ls = GetCmdPackage(Encoding.ASCII.GetString(data, 0, data.Length));
                    // Needs 7 parts: element 0 followed by year, month, day, hour, minute and
                    // second.
                    if (ls != null && ls.Length == 7)
                    {
                        try
                        {
                            // Convert.ToInt32 removes leading zeros, so fields
                            // "24","03","05","09","07","02" give the text "24/3/5 9:7:2".
                            // Convert.ToDateTime parses that text with the current culture, and
                            // the result is passed to GetUTCTimestamp.
                            config.DeviceDateTime = DateTimeUtil.GetUTCTimestamp(Convert.ToDateTime(Convert.ToInt32(ls[1]).ToString() + "/" + Convert.ToInt32(ls[2]).ToString() + "/" + Convert.ToInt32(ls[3]).ToString() + " " + Convert.ToInt32(ls[4]).ToString() + ":" + Convert.ToInt32(ls[5]).ToString() + ":" + Convert.ToInt32(ls[6]).ToString()));
                        }
                        catch (Exception ex) { }
                    }

                    //Ack and button
                    data = new byte[50];
                    // Code 08 returns the seven flag characters that the write path sends back
                    // with command 008.
                    if (!this.TM_ReadDeviceData(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000008")), ref data))
                    {
                        IsReading = false;
                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (onGetDeviceConfig != null)
                            {
                                onGetDeviceConfig(null);
                            }
                        }));
                        return;
                    }
                    ls = GetCmdPackage(Encoding.ASCII.GetString(data, 0, data.Length));
                    // Needs element 0 plus seven flag fields.
                    if (ls != null && ls.Length == 8)
                    {
                        try
                        {
                            config.IsOpenACK = ls[2] == "1" ? true : false;
                            config.IsOpenButtonShutdown = ls[3] == "1" ? true : false;
                            // All seven fields are joined back into Extend, so a later save can
                            // change positions 1 and 2 and keep the others as the device reported
                            // them.
                            config.Extend = ls[1] + ls[2] + ls[3] + ls[4] + ls[5] + ls[6] + ls[7];
                        }
                        catch (Exception ex) { }
                    }

                    //APN
                    data = new byte[64];
                    // The APN replies get 64-byte buffers; most other settings get 50.
                    if (!this.TM_ReadDeviceData(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000012")), ref data))
                    {
                        IsReading = false;
                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (onGetDeviceConfig != null)
                            {
                                onGetDeviceConfig(null);
                            }
                        }));
                        return;
                    }
                    ls = GetCmdPackage(Encoding.ASCII.GetString(data, 0, data.Length));
                    // The APN text is copied as GetCmdPackage returned it.
                    if (ls != null && ls.Length == 2)
                    {
                        try
                        {
                            config.APN = ls[1];
                        }
                        catch (Exception ex) { }
                    }

                    //APN-userName
                    data = new byte[64];
                    // Code 22 gives the APN user name and code 23 gives the APN password, each
                    // stored from field 1.
                    if (!this.TM_ReadDeviceData(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000022")), ref data))
                    {
                        IsReading = false;
                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (onGetDeviceConfig != null)
                            {
                                onGetDeviceConfig(null);
                            }
                        }));
                        return;
                    }
                    ls = GetCmdPackage(Encoding.ASCII.GetString(data, 0, data.Length));
                    if (ls != null && ls.Length == 2)
                    {
                        try
                        {
                            config.APNName = ls[1];
                        }
                        catch (Exception ex) { }
                    }

                    //APN-Password
                    data = new byte[64];
                    if (!this.TM_ReadDeviceData(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000023")), ref data))
                    {
                        IsReading = false;
                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (onGetDeviceConfig != null)
                            {
                                onGetDeviceConfig(null);
                            }
                        }));
                        return;
                    }
                    ls = GetCmdPackage(Encoding.ASCII.GetString(data, 0, data.Length));
                    if (ls != null && ls.Length == 2)
                    {
                        try
                        {
                            config.APNPassword = ls[1];
                        }
                        catch (Exception ex) { }
                    }

                    //Dns
                    data = new byte[50];
                    // Code 14 returns the DNS enable flag and two server addresses.
                    if (!this.TM_ReadDeviceData(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000014")), ref data))
                    {
                        IsReading = false;
                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (onGetDeviceConfig != null)
                            {
                                onGetDeviceConfig(null);
                            }
                        }));
                        return;
                    }
                    ls = GetCmdPackage(Encoding.ASCII.GetString(data, 0, data.Length));
                    // Field 1 must be exactly "1" to enable DNS; any other text leaves it
                    // disabled.
                    if (ls != null && ls.Length == 4)
                    {
                        try
                        {
                            config.IsEnableDns = ls[1] == "1" ? true : false;
                            config.DNS1 = ls[2];
                            config.DNS2 = ls[3];
                        }
                        catch (Exception ex) { }
                    }

                    //Ip & Port
                    data = new byte[64];
                    // Code 15 returns the address type, the server address and the port.
                    if (!this.TM_ReadDeviceData(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000015")), ref data))
                    {
                        IsReading = false;
                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (onGetDeviceConfig != null)
                            {
                                onGetDeviceConfig(null);
                            }
                        }));
                        return;
                    }
                    ls = GetCmdPackage(Encoding.ASCII.GetString(data, 0, data.Length));
                    if (ls != null && ls.Length == 4)
                    {
                        try
                        {
                            // Field 1, the address-type flag, is not stored. A port that fails to
                            // parse throws after IP has already been set, so IP keeps the new
                            // value while Port keeps its default.
                            config.IP = ls[2];
                            config.Port = Convert.ToInt32(ls[3]);
                        }
                        catch (Exception ex) { }
                    }

                    //Read interval
                    data = new byte[50];
                    // Code 18 returns the upload interval as one integer.
                    if (!this.TM_ReadDeviceData(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000018")), ref data))
                    {
                        IsReading = false;
                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (onGetDeviceConfig != null)
                            {
                                onGetDeviceConfig(null);
                            }
                        }));
                        return;
                    }
                    ls = GetCmdPackage(Encoding.ASCII.GetString(data, 0, data.Length));
                    if (ls != null && ls.Length == 2)
                    {
                        try
                        {
                            config.Interval = Convert.ToInt32(ls[1]);
                        }
                        catch (Exception ex) { }
                    }

                    //Get protocol type
                    data = new byte[50];
                    // Code 19 returns the protocol type as one integer.
                    if (!this.TM_ReadDeviceData(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000019")), ref data))
                    {
                        IsReading = false;
                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (onGetDeviceConfig != null)
                            {
                                onGetDeviceConfig(null);
                            }
                        }));
                        return;
                    }
                    ls = GetCmdPackage(Encoding.ASCII.GetString(data, 0, data.Length));
                    if (ls != null && ls.Length == 2)
                    {
                        try
                        {
                            config.ProtocolType = Convert.ToInt32(ls[1]);
                        }
                        catch (Exception ex) { }
                    }

                    //TOffset and HOffset
                    data = new byte[50];
                    // Code 50 returns the calibration flag and the signed temperature and humidity
                    // offsets.
                    if (!this.TM_ReadDeviceData(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000050")), ref data))
                    {
                        IsReading = false;
                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (onGetDeviceConfig != null)
                            {
                                onGetDeviceConfig(null);
                            }
                        }));
                        return;
                    }
                    ls = GetCmdPackage(Encoding.ASCII.GetString(data, 0, data.Length));
                    if (ls != null && ls.Length == 4)
                    {
                        try
                        {
                            // Trim lets replies padded with spaces still count as "1".
                            config.IsOpenCalibration = ls[1].Trim() == "1" ? true : false;

                            // Each offset is parsed by checking its first character for a minus
                            // sign and then dropping that first character and the last one.
                            string zg = ls[2].Trim();
                            if (zg.Substring(0, 1) == "-")
                            {
                                // For example, "-2.50" has length 5, so Substring(1, 3) gives
                                // "2.5", which becomes -2.5. A string shorter than two characters
                                // makes Substring throw, and the catch below logs it.
                                config.TemperatureCalibration = zg.Substring(1, (zg.Length - 2)).ToDouble() * -1;
                            }
                            else
                            {
                                config.TemperatureCalibration = zg.Substring(1, (zg.Length - 2)).ToDouble();
                            }

                            // The humidity offset uses the same rule, so "+1.00" gives "1.0",
                            // which is 1.
                            string m_zg = ls[3].Trim();
                            if (m_zg.Substring(0, 1) == "-")
                            {
                                config.HumidityCalibration = m_zg.Substring(1, (m_zg.Length - 2)).ToDouble() * -1;
                            }
                            else
                            {
                                config.HumidityCalibration = m_zg.Substring(1, (m_zg.Length - 2)).ToDouble();
                            }
                        }
                        catch (Exception ex)
                        {
                            // Unlike most fields, a failed offset parse logs the raw reply. Any
                            // offset already parsed keeps its new value.
                            LogHelper.WriteLog(LogFile.Error, "ERROR 050 =>" + Encoding.ASCII.GetString(data, 0, data.Length));
                        }
                    }

                    //Read Flight mode
                    data = new byte[50];
                    // Code 60 returns the flight-mode enable flag and two integer values.
                    if (!this.TM_ReadDeviceData(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000060")), ref data))
                    {
                        IsReading = false;
                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (onGetDeviceConfig != null)
                            {
                                onGetDeviceConfig(null);
                            }
                        }));
                        return;
                    }
                    ls = GetCmdPackage(Encoding.ASCII.GetString(data, 0, data.Length));
                    if (ls != null && ls.Length == 4)
                    {
                        try
                        {
                            // Needs 4 parts, where field 1 is the enable flag and fields 2 and 3
                            // are stored in InFlight and OutFlight.
                            config.IsEnableFlight = ls[1] == "1" ? true : false;
                            config.InFlight = Convert.ToInt32(ls[2]);
                            config.OutFlight = Convert.ToInt32(ls[3]);
                        }
                        catch (Exception ex)
                        {
                            LogHelper.WriteLog(LogFile.Error, "ERROR 060 =>" + Encoding.ASCII.GetString(data, 0, data.Length));
                        }
                    }

                    //返回结果
                    IsReading = false;
                    // Reached only when every read succeeded; fields whose replies did not parse
                    // still hold their defaults.
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        if (onGetDeviceConfig != null)
                        {
                            // The callback receives the result of config.Clone() rather than the
                            // config object this task built.
                            onGetDeviceConfig((DeviceConfig)config.Clone());
                        }
                    }));
                }
                catch (Exception ex)
                {
                    // Errors outside the per-field catches, such as one thrown while building the
                    // address or decoding a reply, are logged with the method name and reported as
                    // null.
                    LogHelper.WriteLog(LogFile.Error, this.GetType().ToString() + " GetDeviceConfig_TT18_2G_S => " + ex.Message);
                    //返回结果
                    IsReading = false;
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        if (onGetDeviceConfig != null)
                        {
                            onGetDeviceConfig(null);
                        }
                    }));
                }
            });
            // As in the write path, starting the task returns true at once, and the config arrives
            // later through onGetDeviceConfig.
            task.Start();
            return true;
        }
    }
}
