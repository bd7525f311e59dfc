/*
 * Sends a TT20-series logger's settings to the device as ASCII text commands over USB, and reads
 * them back into a DeviceConfig. Both directions run on a background task and report to the caller
 * through a callback queued on the WPF dispatcher. Each write is a frame of the form
 * "*password,command,values#". Writes go out in a fixed order, and the sequence stops at the first
 * write that fails; after the last write, the set path calls GetDeviceConfig before it reports
 * success. The read path queries one address per command number, and these numbers match the write
 * command codes; it copies a reply's fields into the config only when the field count is what it
 * expects. The IsSaving and IsReading flags, shared with the rest of the window, make a second
 * call return false while the first one is running.
 */
using System;
using System.Windows;

using UsbConfig.Model;
using System.Linq;
using static UsbConfig.Model.TT20;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Text;

namespace UsbConfig
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// TT20 4g/lte测温工单仪 批量修改配置
        /// </summary>
        /// <param name="config"></param>
        /// <param name="onSetDeviceConfig"></param>
        /// <returns></returns>
        public bool SetDeviceConfig_TT18_4G_T(DeviceConfig config, Action<bool> onSetDeviceConfig)
        {
            // Returns false and does nothing when IsSaving is already set. Otherwise it returns
            // true as soon as the background task starts, and the real outcome arrives later
            // through onSetDeviceConfig, always on the dispatcher thread. The outcome is true only
            // after every write and the read-back succeed. Any failing step sets IsSaving back to
            // false, reports false and ends the task. Commands sent before the failure are not
            // undone on the device.
            if (IsSaving) { return false; }
            IsSaving = true;

            // The task is created unstarted and launched by task.Start() further down, so all USB
            // traffic in the lambda runs off the UI thread.
            var task = new System.Threading.Tasks.Task(() =>
            {
                // Called as the first step of the worker, before any command frame is built.
                SetCultureLanguage();

                try
                {
                    byte[] baseSend = null;
                    // The ID command 002 is sent only in factory mode. In normal mode the device
                    // ID is left unchanged and the sequence begins with the working mode.
                    if (IsFactory)
                    {
                        #region 设置ID

                        // With password 123456 and ID A1 this builds "*123456,002,A1#".
                        // Encoding.ASCII turns any non-ASCII character in the ID or password into
                        // '?'.
                        baseSend = System.Text.Encoding.ASCII.GetBytes(string.Format("*{0},002,{1}#", Password, config.ID));
                        // Every write goes to the same out address 0x30000000. The command number
                        // inside the text, not the address, selects which setting the device
                        // changes.
                        if (!TM_WriteDeviceData(ZoneUSB.RequestTypeOut, 0x30000000, baseSend))
                        {
                            IsSaving = false;
                            // BeginInvoke queues the callback on the UI thread without waiting for
                            // it, so the task ends right after the return below, even before the
                            // caller sees the result.
                            Dispatcher.BeginInvoke(new Action(() =>
                            {
                                onSetDeviceConfig?.Invoke(false);
                            }));
                            return;
                        }

                        #endregion
                    }

                    #region 设置从机状态

                    // Command 005 carries WorkingMode as its plain text. The read path takes it
                    // back from address 03000005 as an integer.
                    baseSend = System.Text.Encoding.ASCII.GetBytes(string.Format("*{0},005,{1}#", Password, config.WorkingMode));
                    if (!TM_WriteDeviceData(ZoneUSB.RequestTypeOut, 0x30000000, baseSend))
                    {
                        IsSaving = false;
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            onSetDeviceConfig?.Invoke(false);
                        }));
                        return;
                    }

                    #endregion

                    #region 设置当前时间

                    // UtcNow is used, so the device clock is set to UTC rather than the PC's local
                    // time. Each part is two zero-padded digits, and "yy" keeps only the last two
                    // digits of the year. A time of 9:05:07 goes out as ",09,05,07".
                    // GetDeviceConfig_TT20 parses these six parts back and stores them as a UTC
                    // timestamp.
                    var currentTime = DateTime.UtcNow;
                    baseSend = System.Text.Encoding.ASCII.GetBytes(string.Format("*{0},006,{1},{2},{3},{4},{5},{6}#",
                        Password,
                        currentTime.ToString("yy"),
                        currentTime.ToString("MM"),
                        currentTime.ToString("dd"),
                        currentTime.ToString("HH"),
                        currentTime.ToString("mm"),
                        currentTime.ToString("ss")));
                    if (!TM_WriteDeviceData(ZoneUSB.RequestTypeOut, 0x30000000, baseSend))
                    {
                        IsSaving = false;
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            onSetDeviceConfig?.Invoke(false);
                        }));
                        return;
                    }

                    #endregion

                    #region 设置扩展功能

                    // Builds the seven-character flag string for command 008. Character 0 and
                    // characters 3 to 6 are kept from config.Extend, character 1 becomes the ACK
                    // flag and character 2 the button-shutdown flag. With Extend "0001000", ACK on
                    // and button shutdown off, the result is "0" + "1" + "0" + "1000" = "0101000".
                    // Extend must hold at least seven characters, or Substring throws and the
                    // outer catch reports false. The read path builds Extend in the same
                    // positions, so a value read earlier round-trips unchanged.
                    string extend = config.Extend.Substring(0, 1) + (config.IsOpenACK ? "1" : "0") + (config.IsOpenButtonShutdown ? "1" : "0") + config.Extend.Substring(3, 4);
                    baseSend = System.Text.Encoding.ASCII.GetBytes(string.Format("*{0},008,{1}#", Password, extend));
                    if (!TM_WriteDeviceData(ZoneUSB.RequestTypeOut, 0x30000000, baseSend))
                    {
                        IsSaving = false;
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            onSetDeviceConfig?.Invoke(false);
                        }));
                        return;
                    }

                    #endregion

                    //发送APN
                    string apn = $"*{Password},012,{config.APNType},{config.APNAuthType},{config.APN}#";
                    // Command 012 sends APN type, authentication type and APN in that order. The
                    // read path takes the same three values from address 03000012 into the same
                    // properties.
                    baseSend = System.Text.Encoding.ASCII.GetBytes(apn);
                    if (!TM_WriteDeviceData(ZoneUSB.RequestTypeOut, 0x30000000, baseSend))
                    {
                        IsSaving = false;
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            onSetDeviceConfig?.Invoke(false);
                        }));
                        return;
                    }

                    //发送APNName,APNPassword
                    string apnName = $"*{Password},013,{config.APNName},{config.APNPassword}#";
                    // Command 013 sends the APN user name and password. An empty value still
                    // leaves its comma in place, so the device sees the password in the same field
                    // position either way.
                    baseSend = System.Text.Encoding.ASCII.GetBytes(apnName);
                    if (!TM_WriteDeviceData(ZoneUSB.RequestTypeOut, 0x30000000, baseSend))
                    {
                        IsSaving = false;
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            onSetDeviceConfig?.Invoke(false);
                        }));
                        return;
                    }
                    // Command 014 sends the DNS flag as 1 or 0, followed by both server values.
                    // Both values go out even when DNS is disabled.
                    string dns = $"*{Password},014,{(config.IsEnableDns ? 1 : 0)},{config.DNS1},{config.DNS2}#";
                    baseSend = System.Text.Encoding.ASCII.GetBytes(dns);
                    if (!TM_WriteDeviceData(ZoneUSB.RequestTypeOut, 0x30000000, baseSend))
                    {
                        IsSaving = false;
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            onSetDeviceConfig?.Invoke(false);
                        }));
                        return;
                    }

                    // The Hardware string picks the server frame, tested case-insensitively
                    // through ToUpper. "HTTP" is checked before "MQTT", so a name that contains
                    // both takes the HTTP branch, and any other name gets the plain
                    // address-and-port frame. The read path uses the same test to choose how to
                    // parse the 015 reply.
                    if (config.Hardware.ToUpper().Contains("HTTP"))
                    {
                        var ipPattern = @"^((2[0-4]\d|25[0-5]|[01]?\d\d?)\.){3}(2[0-4]\d|25[0-5]|[01]?\d\d?)$";
                        // The first value of command 015 is 0 when config.HttpUrl matches the IPv4
                        // pattern and 1 otherwise. In this branch the address field that follows
                        // is HttpUrl.
                        string http = $"*{Password},015,{(Regex.IsMatch(config.HttpUrl, ipPattern) ? 0 : 1)},{config.HttpUrl},{config.Port}#";
                        baseSend = System.Text.Encoding.ASCII.GetBytes(http);
                        if (!TM_WriteDeviceData(ZoneUSB.RequestTypeOut, 0x30000000, baseSend))
                        {
                            IsSaving = false;
                            Dispatcher.BeginInvoke(new Action(() =>
                            {
                                onSetDeviceConfig?.Invoke(false);
                            }));
                            return;
                        }
                    }
                    else if (config.Hardware.ToUpper().Contains("MQTT"))
                    {
                        var ipPattern = @"^((2[0-4]\d|25[0-5]|[01]?\d\d?)\.){3}(2[0-4]\d|25[0-5]|[01]?\d\d?)$";
                        string server = $"*{Password},015,{(Regex.IsMatch(config.IP, ipPattern) ? 0 : 1)},{config.IP},{config.Port},{config.MqttUserName},{config.MqttPassword}#";
                        baseSend = System.Text.Encoding.ASCII.GetBytes(server);
                        if (!TM_WriteDeviceData(ZoneUSB.RequestTypeOut, 0x30000000, baseSend))
                        {
                            IsSaving = false;
                            Dispatcher.BeginInvoke(new Action(() =>
                            {
                                onSetDeviceConfig?.Invoke(false);
                            }));
                            return;
                        }

                        // Command 016 is sent only for MQTT hardware, after the server frame. It
                        // carries the publish topic and then the subscribe topic, the order the
                        // read path uses at 03000016.
                        string mqtt = $"*{Password},016,{config.MqttPublishTopic},{config.MqttSubscribeTopic}#";
                        baseSend = System.Text.Encoding.ASCII.GetBytes(mqtt);
                        if (!TM_WriteDeviceData(ZoneUSB.RequestTypeOut, 0x30000000, baseSend))
                        {
                            IsSaving = false;
                            Dispatcher.BeginInvoke(new Action(() =>
                            {
                                onSetDeviceConfig?.Invoke(false);
                            }));
                            return;
                        }
                    }
                    else
                    {
                        var ipPattern = @"^((2[0-4]\d|25[0-5]|[01]?\d\d?)\.){3}(2[0-4]\d|25[0-5]|[01]?\d\d?)$";
                        // The plain server frame has the same flag, address and port but no
                        // credentials, and no 016 topics command follows it.
                        string server = $"*{Password},015,{(Regex.IsMatch(config.IP, ipPattern) ? 0 : 1)},{config.IP},{config.Port}#";
                        baseSend = System.Text.Encoding.ASCII.GetBytes(server);
                        if (!TM_WriteDeviceData(ZoneUSB.RequestTypeOut, 0x30000000, baseSend))
                        {
                            IsSaving = false;
                            Dispatcher.BeginInvoke(new Action(() =>
                            {
                                onSetDeviceConfig?.Invoke(false);
                            }));
                            return;
                        }
                    }

                    // Command 018 sends the report interval as the text of its value. The read
                    // path converts it back with Convert.ToInt32 from 03000018.
                    string interval = $"*{Password},018,{config.Interval}#";
                    baseSend = System.Text.Encoding.ASCII.GetBytes(interval);
                    if (!TM_WriteDeviceData(ZoneUSB.RequestTypeOut, 0x30000000, baseSend))
                    {
                        IsSaving = false;
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            onSetDeviceConfig?.Invoke(false);
                        }));
                        return;
                    }

                    // Command 019 sends the protocol type number, read back from 03000019.
                    string protocolType = $"*{Password},019,{config.ProtocolType}#";
                    baseSend = System.Text.Encoding.ASCII.GetBytes(protocolType);
                    if (!TM_WriteDeviceData(ZoneUSB.RequestTypeOut, 0x30000000, baseSend))
                    {
                        IsSaving = false;
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            onSetDeviceConfig?.Invoke(false);
                        }));
                        return;
                    }

                    #region 校准

                    // A nonzero offset switches calibration on in the caller's config object
                    // itself, so the flag sent below is 1 whenever an offset exists. A zero offset
                    // keeps whatever IsOpenCalibration already held, so the flag can still be 1
                    // with offset +0.
                    if (config.TemperatureCalibration != 0)
                    {
                        config.IsOpenCalibration = true;
                    }

                    // Non-negative offsets get an explicit "+" prefix: 1.5 becomes "+1.5" and 0
                    // becomes "+0". Negative values keep their own sign, so -0.8 becomes "-0.8".
                    var ts = config.TemperatureCalibration >= 0 ? ("+" + config.TemperatureCalibration) : config.TemperatureCalibration.ToString();

                    // Command 050 ends with a comma before "#", for example
                    // "*123456,050,1,+1.5,#".
                    string cmdCalibration = $"*{Password},050,{(config.IsOpenCalibration ? 1 : 0)},{ts},#";
                    baseSend = System.Text.Encoding.ASCII.GetBytes(cmdCalibration);
                    if (!TM_WriteDeviceData(ZoneUSB.RequestTypeOut, 0x30000000, baseSend))
                    {
                        IsSaving = false;
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            onSetDeviceConfig?.Invoke(false);
                        }));
                        return;
                    }

                    #endregion 校准

                    //工作模式6
                    string cmdRunMode = $"*{Password},060,{(config.IsEnableFlight ? 1 : 0)},{config.InFlight},{config.OutFlight}#";
                    // Command 060 carries the flight-mode flag as 1 or 0, followed by InFlight and
                    // OutFlight. The read path parses them back as integers from 03000060.
                    baseSend = System.Text.Encoding.ASCII.GetBytes(cmdRunMode);
                    if (!TM_WriteDeviceData(ZoneUSB.RequestTypeOut, 0x30000000, baseSend))
                    {
                        IsSaving = false;
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            onSetDeviceConfig?.Invoke(false);
                        }));
                        return;
                    }

                    //发送完成
                    if (!GetDeviceConfig((newconfig) =>
                    {
                        // The read-back callback reports true when it receives a config and false
                        // for null, clearing IsSaving before queuing the result.
                        bool isSucceed = newconfig != null;
                        IsSaving = false;
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            onSetDeviceConfig?.Invoke(isSucceed);
                        }));
                    }))
                    {
                        // Reached when GetDeviceConfig returns false; no read-back happens and the
                        // save is reported as failed.
                        IsSaving = false;
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            onSetDeviceConfig?.Invoke(false);
                        }));
                        return;
                    }
                }
                catch (Exception ex)
                {
                    // Any exception in the sequence is logged with its message only and turned
                    // into a false result. This includes a short Extend string or an exception
                    // from a write. Commands sent before the exception stay applied.
                    LogHelper.WriteLog(LogFile.Error, GetType().ToString() + " SetDeviceConfig_TT18 => " + ex.Message);
                    IsSaving = false;
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        onSetDeviceConfig?.Invoke(false);
                    }));
                    return;
                }
            });

            task.Start();

            return true;
        }
        /// <summary>
        /// 获取设备配置
        /// </summary>
        /// <param name="onGetDeviceConfig"></param>
        /// <returns></returns>
        public bool GetDeviceConfig_TT20(Action<DeviceConfig> onGetDeviceConfig)
        {
            // Returns false at once when IsReading is already set. Otherwise it returns true once
            // the background task starts. The callback runs on the dispatcher thread and receives
            // the filled config, or null when any required read fails or a value parsed outside an
            // inner try is malformed. Only the server and MQTT topic reads are optional; a failure
            // there leaves their fields at cleared values.
            if (IsReading) { return false; }

            IsReading = true;

            // Same unstarted-task pattern as the set path. All reads run in sequence on the
            // worker, each with its own freshly allocated buffer.
            var task = new System.Threading.Tasks.Task(() =>
            {
                SetCultureLanguage();

                try
                {
                    // Starts from a config built for _Device. Any field whose reply is missing,
                    // null or fails its length check keeps the value this constructor gave it.
                    var config = new DeviceConfig(_Device);

                    byte[] allBytes = null;
                    string[] strs = null;
                    // Alarm thresholds at 03000003 are read only for the TT20, TT20SI and TT20SE
                    // types. Other types go straight to the working mode.
                    if (_Device.DType == DeviceType.TT20 || _Device.DType == DeviceType.TT20SI || _Device.DType == DeviceType.TT20SE)
                    {
                        //AlarmSetting

                        allBytes = new byte[50];
                        // Each read address ends in the command number used by the write path,
                        // here 003. Buffers are 50 bytes for short replies, 64 for the APN and
                        // topics, and 100 for APN credentials and the server frame.
                        if (!TM_ReadDeviceData(ZoneUSB.RequestTypeIn, BytesUtil.ToInt(BytesUtil.FromHexString("03000003")), ref allBytes))
                        {
                            IsReading = false;
                            Dispatcher.BeginInvoke(new Action(() =>
                            {
                                onGetDeviceConfig?.Invoke(null);
                            }));

                            return;
                        }
                        // The whole buffer is decoded as ASCII, including any unfilled tail, and
                        // GetCmdPackage splits it into fields. Values are taken from index 1
                        // onward. A null result leaves the config untouched.
                        strs = GetCmdPackage(System.Text.Encoding.ASCII.GetString(allBytes, 0, allBytes.Length));
                        if (strs != null)
                        {
                            if (strs.Length == 6)
                            {
                                config.TemperatureAlarmList0 = new List<AlarmSetting>();
                                // H comes from index 1 and L from index 2, as the comment below
                                // lists. These parses and the duration at index 5 sit outside an
                                // inner try, so a non-numeric value aborts the whole read through
                                // the outer catch and the callback gets null.
                                config.TemperatureAlarmList0.Add(new AlarmSetting { L = strs[2].ToDouble(), H = strs[1].ToDouble() });
                                config.AlarmInterval = Convert.ToInt32(strs[5]);
                            }
                        }
                        //温度报警阈值 e.g.：*123456,003,060.00,-060.00,000,000,002,#
                        //aa,bb,cc,dd,ee,ff
                        //bb:温度报警上限阈值
                        //cc:温度报警下限阈值
                        //ff:温度报警持续时间，单位：分钟；
                    }
                    allBytes = new byte[50];
                    if (!TM_ReadDeviceData(ZoneUSB.RequestTypeIn, BytesUtil.ToInt(BytesUtil.FromHexString("03000005")), ref allBytes))
                    {
                        IsReading = false;
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            onGetDeviceConfig?.Invoke(null);
                        }));

                        return;
                    }
                    // Working mode from 005. A non-numeric value is swallowed by the inner catch
                    // and WorkingMode keeps its constructor value.
                    strs = GetCmdPackage(System.Text.Encoding.ASCII.GetString(allBytes, 0, allBytes.Length));
                    if (strs != null)
                    {
                        if (strs.Length == 2)
                        {
                            try
                            {
                                config.WorkingMode = Convert.ToInt32(strs[1]);
                            }
                            catch (Exception)
                            {
                            }
                        }
                    }
                    allBytes = new byte[50];
                    if (!TM_ReadDeviceData(ZoneUSB.RequestTypeIn, BytesUtil.ToInt(BytesUtil.FromHexString("03000006")), ref allBytes))
                    {
                        IsReading = false;
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            onGetDeviceConfig?.Invoke(null);
                        }));

                        return;
                    }
                    strs = GetCmdPackage(System.Text.Encoding.ASCII.GetString(allBytes, 0, allBytes.Length));
                    if (strs != null)
                    {
                        if (strs.Length == 7)
                        {

                            try
                            {
                                // Each of the six parts is converted to an integer, which drops
                                // leading zeros, so a time of 09,05,07 becomes "9:5:7". The parts
                                // are joined as "y/M/d H:m:s" and parsed by Convert.ToDateTime
                                // with the thread's current culture. A reply that fails to parse
                                // is swallowed and leaves DeviceDateTime unset.
                                var utcTime = Convert.ToDateTime(
                                    (2000 + Convert.ToInt32(strs[1])).ToString() + "/" +
                                    Convert.ToInt32(strs[2]).ToString() + "/" +
                                    Convert.ToInt32(strs[3]).ToString() + " " +
                                    Convert.ToInt32(strs[4]).ToString() + ":" +
                                    Convert.ToInt32(strs[5]).ToString() + ":" +
                                    Convert.ToInt32(strs[6]).ToString());


                                // Stored through DateTimeUtil.GetUTCTimestamp, matching the write
                                // path, which sent UtcNow.
                                config.DeviceDateTime = DateTimeUtil.GetUTCTimestamp(utcTime);
                            }
                            catch (Exception)
                            {
                            }
                        }
                    }
                    allBytes = new byte[50];
                    if (!TM_ReadDeviceData(ZoneUSB.RequestTypeIn, BytesUtil.ToInt(BytesUtil.FromHexString("03000008")), ref allBytes))
                    {
                        IsReading = false;
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            onGetDeviceConfig?.Invoke(null);
                        }));

                        return;
                    }
                    strs = GetCmdPackage(System.Text.Encoding.ASCII.GetString(allBytes, 0, allBytes.Length));
                    if (strs != null)
                    {
                        // Extension flags from 008 arrive as seven separate fields. Index 2 is
                        // ACK, index 3 is button shutdown and index 5 is the temperature unit,
                        // stored as 1 only for "1". Extend rejoins indexes 1 to 7, so the write
                        // path can keep its positions 0 and 3 to 6 unchanged. This relies on each
                        // field being one character.
                        if (strs.Length == 8)
                        {
                            try
                            {
                                config.IsOpenACK = strs[2] == "1" ? true : false;
                                config.IsOpenButtonShutdown = strs[3] == "1" ? true : false;
                                config.TemperatureUnit = strs[5] == "1" ? 1 : 0;
                                config.Extend = strs[1] + strs[2] + strs[3] + strs[4] + strs[5] + strs[6] + strs[7];
                            }
                            catch (Exception)
                            {
                            }
                        }
                    }

                    allBytes = new byte[64];
                    if (!TM_ReadDeviceData(ZoneUSB.RequestTypeIn, BytesUtil.ToInt(BytesUtil.FromHexString("03000012")), ref allBytes))
                    {
                        IsReading = false;
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            onGetDeviceConfig?.Invoke(null);
                        }));

                        return;
                    }
                    // The APN reply from 012 must have exactly four fields. The type values are
                    // integers, and a non-numeric one is swallowed, leaving later values
                    // unassigned.
                    strs = GetCmdPackage(System.Text.Encoding.ASCII.GetString(allBytes, 0, allBytes.Length));
                    if (strs != null)
                    {
                        if (strs.Length == 4)
                        {
                            try
                            {
                                config.APNType = Convert.ToInt32(strs[1]);
                                config.APNAuthType = Convert.ToInt32(strs[2]);
                                config.APN = strs[3];
                            }
                            catch (Exception)
                            {
                            }
                        }
                    }

                    allBytes = new byte[100];
                    if (!TM_ReadDeviceData(ZoneUSB.RequestTypeIn, BytesUtil.ToInt(BytesUtil.FromHexString("03000013")), ref allBytes))
                    {
                        IsReading = false;
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            onGetDeviceConfig?.Invoke(null);
                        }));

                        return;
                    }
                    // APN user name and password from 013 are copied as text, with no conversion
                    // that could fail.
                    strs = GetCmdPackage(System.Text.Encoding.ASCII.GetString(allBytes, 0, allBytes.Length));
                    if (strs != null)
                    {
                        if (strs.Length == 3)
                        {
                            try
                            {
                                config.APNName = strs[1];
                                config.APNPassword = strs[2];
                            }
                            catch (Exception)
                            {
                            }
                        }
                    }

                    allBytes = new byte[50];
                    if (!TM_ReadDeviceData(ZoneUSB.RequestTypeIn, BytesUtil.ToInt(BytesUtil.FromHexString("03000014")), ref allBytes))
                    {
                        IsReading = false;
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            onGetDeviceConfig?.Invoke(null);
                        }));

                        return;
                    }
                    // The DNS flag from 014 is true only for exactly "1". The two server values
                    // are copied as text.
                    strs = GetCmdPackage(System.Text.Encoding.ASCII.GetString(allBytes, 0, allBytes.Length));
                    if (strs != null)
                    {
                        if (strs.Length == 4)
                        {
                            try
                            {
                                config.IsEnableDns = strs[1] == "1" ? true : false;
                                config.DNS1 = strs[2];
                                config.DNS2 = strs[3];
                            }
                            catch (Exception)
                            {
                            }
                        }
                    }

                    // The server fields are cleared before 015 is read, so a failed or short reply
                    // leaves the callback with empty IP and MQTT fields and port 0 instead of
                    // constructor values.
                    config.IP = "";
                    config.Port = 0;

                    config.MqttUserName = "";
                    config.MqttPassword = "";
                    config.MqttPublishTopic = "";
                    config.MqttSubscribeTopic = "";

                    allBytes = new byte[100];
                    // Unlike most reads, a failed 015 read does not abort. The method goes on with
                    // the cleared values.
                    if (TM_ReadDeviceData(ZoneUSB.RequestTypeIn, BytesUtil.ToInt(BytesUtil.FromHexString("03000015")), ref allBytes))
                    {
                        strs = GetCmdPackage(System.Text.Encoding.ASCII.GetString(allBytes, 0, allBytes.Length));
                        if (strs != null)
                        {
                            try
                            {
                                // The same Hardware test as the write path picks the layout. HTTP
                                // and plain replies need at least four fields, with the address at
                                // index 2 and the port at index 3; MQTT needs six, with user name
                                // and password at 4 and 5. A non-numeric port is swallowed, and
                                // any field assigned before it in that branch stays set.
                                if (config.Hardware.ToUpper().Contains("HTTP"))
                                {
                                    if (strs.Length >= 4)
                                    {
                                        config.HttpUrl = strs[2];
                                        config.Port = Convert.ToInt32(strs[3]);
                                    }
                                }
                                else if (config.Hardware.ToUpper().Contains("MQTT"))
                                {
                                    // *123456,015,000,IP,1883,xxx,xxx#

                                    if (strs.Length >= 6)
                                    {
                                        config.IP = strs[2];
                                        config.Port = Convert.ToInt32(strs[3]);
                                        config.MqttUserName = strs[4];
                                        config.MqttPassword = strs[5];
                                    }
                                }
                                else
                                {
                                    if (strs.Length >= 4)
                                    {
                                        config.IP = strs[2];
                                        config.Port = Convert.ToInt32(strs[3]);
                                    }
                                }
                            }
                            catch (Exception)
                            {
                            }
                        }
                    }

                    // Topics from 016 are read only for MQTT hardware. A failed read is ignored as
                    // with 015, leaving both topics empty.
                    if (config.Hardware.ToUpper().Contains("MQTT"))
                    {
                        allBytes = new byte[64];
                        if (TM_ReadDeviceData(ZoneUSB.RequestTypeIn, BytesUtil.ToInt(BytesUtil.FromHexString("03000016")), ref allBytes))
                        {
                            strs = GetCmdPackage(System.Text.Encoding.ASCII.GetString(allBytes, 0, allBytes.Length));
                            if (strs != null)
                            {
                                if (strs.Length >= 3)
                                {
                                    try
                                    {
                                        config.MqttPublishTopic = strs[1];
                                        config.MqttSubscribeTopic = strs[2];
                                    }
                                    catch (Exception)
                                    {
                                    }
                                }
                            }
                        }
                    }

                    allBytes = new byte[50];
                    if (!TM_ReadDeviceData(ZoneUSB.RequestTypeIn, BytesUtil.ToInt(BytesUtil.FromHexString("03000018")), ref allBytes))
                    {
                        IsReading = false;
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            onGetDeviceConfig?.Invoke(null);
                        }));

                        return;
                    }
                    // The report interval from 018 is kept only when the reply has exactly two
                    // fields and index 1 is numeric.
                    strs = GetCmdPackage(System.Text.Encoding.ASCII.GetString(allBytes, 0, allBytes.Length));
                    if (strs != null)
                    {
                        if (strs.Length == 2)
                        {
                            try
                            {
                                config.Interval = Convert.ToInt32(strs[1]);
                            }
                            catch (Exception)
                            {
                            }
                        }
                    }

                    allBytes = new byte[50];
                    if (!TM_ReadDeviceData(ZoneUSB.RequestTypeIn, BytesUtil.ToInt(BytesUtil.FromHexString("03000019")), ref allBytes))
                    {
                        IsReading = false;
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            onGetDeviceConfig?.Invoke(null);
                        }));

                        return;
                    }
                    // The protocol type from 019 is parsed the same way. A bad value leaves the
                    // constructor value.
                    strs = GetCmdPackage(System.Text.Encoding.ASCII.GetString(allBytes, 0, allBytes.Length));
                    if (strs != null)
                    {
                        if (strs.Length == 2)
                        {
                            try
                            {
                                config.ProtocolType = Convert.ToInt32(strs[1]);
                            }
                            catch (Exception)
                            {
                            }
                        }
                    }

                    allBytes = new byte[50];
                    if (!TM_ReadDeviceData(ZoneUSB.RequestTypeIn, BytesUtil.ToInt(BytesUtil.FromHexString("03000022")), ref allBytes))
                    {
                        IsReading = false;
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            onGetDeviceConfig?.Invoke(null);
                        }));

                        return;
                    }
                    // Light alarm thresholds from 022 use index 1 as upper and index 2 as lower.
                    // Vibration from 023 below has only an upper value. Neither parse is inside an
                    // inner try, so a non-numeric value ends the read with null.
                    strs = GetCmdPackage(System.Text.Encoding.ASCII.GetString(allBytes, 0, allBytes.Length));
                    if (strs != null)
                    {
                        if (strs.Length == 3)
                        {
                            config.LightAlarmList = new List<AlarmSetting>();
                            config.LightAlarmList.Add(new AlarmSetting { L = strs[2].ToDouble(), H = strs[1].ToDouble() });
                        }
                    }
                    allBytes = new byte[50];
                    if (!TM_ReadDeviceData(ZoneUSB.RequestTypeIn, BytesUtil.ToInt(BytesUtil.FromHexString("03000023")), ref allBytes))
                    {
                        IsReading = false;
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            onGetDeviceConfig?.Invoke(null);
                        }));

                        return;
                    }
                    strs = GetCmdPackage(System.Text.Encoding.ASCII.GetString(allBytes, 0, allBytes.Length));
                    if (strs != null)
                    {
                        if (strs.Length == 2)
                        {
                            config.VibrationAlarmlist = new List<AlarmSetting>();
                            config.VibrationAlarmlist.Add(new AlarmSetting { H = strs[1].ToDouble() });
                        }
                    }
                    allBytes = new byte[50];
                    if (!TM_ReadDeviceData(ZoneUSB.RequestTypeIn, BytesUtil.ToInt(BytesUtil.FromHexString("03000050")), ref allBytes))
                    {
                        IsReading = false;
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            onGetDeviceConfig?.Invoke(null);
                        }));

                        return;
                    }
                    // Calibration from 050 needs four fields. The offset is parsed only when the
                    // flag is 1; otherwise TemperatureCalibration keeps its constructor value.
                    strs = GetCmdPackage(System.Text.Encoding.ASCII.GetString(allBytes, 0, allBytes.Length));
                    if (strs != null)
                    {
                        if (strs.Length == 4)
                        {
                            try
                            {
                                config.IsOpenCalibration = strs[1].Trim() == "1" ? true : false;
                                if (config.IsOpenCalibration)
                                {
                                    // The first character (the sign) and the last character are
                                    // cut off and the rest is parsed, then negated for a leading
                                    // "-". So "-12.30" gives "12.3" and -12.3, and "+1.50" gives
                                    // 1.5. An empty or one-character value makes Substring throw,
                                    // and the catch logs the raw reply.
                                    var ts = strs[2].Trim();
                                    if (ts.Substring(0, 1) == "-")
                                    {
                                        config.TemperatureCalibration = ts.Substring(1, ts.Length - 2).ToDouble() * -1;
                                    }
                                    else
                                    {
                                        config.TemperatureCalibration = ts.Substring(1, ts.Length - 2).ToDouble();
                                    }
                                }
                            }
                            catch (Exception)
                            { LogHelper.WriteLog(LogFile.Error, "ERROR 050 =>" + System.Text.Encoding.ASCII.GetString(allBytes, 0, allBytes.Length)); }
                        }
                    }

                    // For TT20SE only, the second channel's calibration (052, three fields) and
                    // alarm thresholds (054) are read. They are parsed the same way as 050 and 003
                    // into the properties suffixed with 1, and a failed read still aborts with
                    // null.
                    if (_Device.DType == DeviceType.TT20SE)
                    {
                        allBytes = new byte[50];
                        if (!TM_ReadDeviceData(ZoneUSB.RequestTypeIn, BytesUtil.ToInt(BytesUtil.FromHexString("03000052")), ref allBytes))
                        {
                            IsReading = false;
                            Dispatcher.BeginInvoke(new Action(() =>
                            {
                                onGetDeviceConfig?.Invoke(null);
                            }));

                            return;
                        }
                        strs = GetCmdPackage(System.Text.Encoding.ASCII.GetString(allBytes, 0, allBytes.Length));
                        if (strs != null)
                        {
                            if (strs.Length == 3)
                            {
                                try
                                {
                                    config.IsOpenCalibration1 = strs[1].Trim() == "1" ? true : false;
                                    if (config.IsOpenCalibration1)
                                    {
                                        var ts = strs[2].Trim();
                                        if (ts.Substring(0, 1) == "-")
                                        {
                                            config.TemperatureCalibration1 = ts.Substring(1, ts.Length - 2).ToDouble() * -1;
                                        }
                                        else
                                        {
                                            config.TemperatureCalibration1 = ts.Substring(1, ts.Length - 2).ToDouble();
                                        }
                                    }
                                }
                                catch (Exception)
                                { LogHelper.WriteLog(LogFile.Error, "ERROR 052 =>" + System.Text.Encoding.ASCII.GetString(allBytes, 0, allBytes.Length)); }
                            }
                        }
                        allBytes = new byte[50];
                        if (!TM_ReadDeviceData(ZoneUSB.RequestTypeIn, BytesUtil.ToInt(BytesUtil.FromHexString("03000054")), ref allBytes))
                        {
                            IsReading = false;
                            Dispatcher.BeginInvoke(new Action(() =>
                            {
                                onGetDeviceConfig?.Invoke(null);
                            }));

                            return;
                        }
                        strs = GetCmdPackage(System.Text.Encoding.ASCII.GetString(allBytes, 0, allBytes.Length));
                        if (strs != null)
                        {
                            if (strs.Length == 4)
                            {
                                config.TemperatureAlarmList1 = new List<AlarmSetting>();
                                config.TemperatureAlarmList1.Add(new AlarmSetting { L = strs[2].ToDouble(), H = strs[1].ToDouble() });
                                // The second channel's alarm duration is at index 3. Like the
                                // thresholds, it is parsed outside an inner try.
                                config.AlarmInterval1 = Convert.ToInt32(strs[3]);
                            }
                        }
                    }
                    allBytes = new byte[50];
                    if (!TM_ReadDeviceData(ZoneUSB.RequestTypeIn, BytesUtil.ToInt(BytesUtil.FromHexString("03000060")), ref allBytes))
                    {
                        IsReading = false;
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            onGetDeviceConfig?.Invoke(null);
                        }));

                        return;
                    }
                    // Flight mode from 060 maps to the same three values command 060 writes. A bad
                    // value is logged with the raw reply and leaves later fields unassigned.
                    strs = GetCmdPackage(System.Text.Encoding.ASCII.GetString(allBytes, 0, allBytes.Length));
                    if (strs != null)
                    {
                        if (strs.Length == 4)
                        {
                            try
                            {
                                config.IsEnableFlight = strs[1] == "1" ? true : false;
                                config.InFlight = Convert.ToInt32(strs[2]);
                                config.OutFlight = Convert.ToInt32(strs[3]);
                            }
                            catch (Exception)
                            { LogHelper.WriteLog(LogFile.Error, "ERROR 060 =>" + System.Text.Encoding.ASCII.GetString(allBytes, 0, allBytes.Length)); }
                        }
                    }

                    allBytes = new byte[50];
                    if (!TM_ReadDeviceData(ZoneUSB.RequestTypeIn, BytesUtil.ToInt(BytesUtil.FromHexString("03000070")), ref allBytes))
                    {
                        IsReading = false;
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            onGetDeviceConfig?.Invoke(null);
                        }));

                        return;
                    }
                    // The package count from 070 is only read here; the set path sends no matching
                    // command.
                    strs = GetCmdPackage(System.Text.Encoding.ASCII.GetString(allBytes, 0, allBytes.Length));
                    if (strs != null)
                    {
                        if (strs.Length == 2)
                        {
                            try
                            {
                                config.MultiplePackagesCount = Convert.ToInt32(strs[1]);
                            }
                            catch (Exception)
                            {
                            }
                        }
                    }

                    allBytes = new byte[50];
                    if (!TM_ReadDeviceData(ZoneUSB.RequestTypeIn, BytesUtil.ToInt(BytesUtil.FromHexString("03000201")), ref allBytes))
                    {
                        IsReading = false;
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            onGetDeviceConfig?.Invoke(null);
                        }));

                        return;
                    }
                    // GpsOpenTime from 0201 is converted outside an inner try, so a non-numeric
                    // reply aborts the read with null.
                    strs = GetCmdPackage(System.Text.Encoding.ASCII.GetString(allBytes, 0, allBytes.Length));
                    if (strs != null)
                    {
                        if (strs.Length == 2)
                        {
                            config.GpsOpenTime = Convert.ToInt32(strs[1]);
                        }
                    }

                    // IsReading is cleared before the callback is queued, so the callback itself
                    // may start another read. The callback is given config.Clone() rather than
                    // config.
                    IsReading = false;

                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        onGetDeviceConfig?.Invoke((DeviceConfig)config.Clone());
                    }));
                }
                catch (Exception ex)
                {
                    // Any exception not caught by an inner try is logged by message and reported
                    // as null. Values already read are not passed on.
                    LogHelper.WriteLog(LogFile.Error, GetType().ToString() + " GetDeviceConfig_TT20 => " + ex.Message);
                    IsReading = false;
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        onGetDeviceConfig?.Invoke(null);
                    }));
                }
            });

            task.Start();

            return true;
        }
    }
}
