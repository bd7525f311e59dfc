/*
 * Reads a logger's settings over USB on a background task, one request per group of settings, and
 * gathers the replies into one DeviceConfig that is handed to the caller's callback on the UI
 * thread. Each step sends TM_ReadDeviceData a fixed request code and decodes the reply buffer as
 * ASCII. GetCmdPackage splits that text into tokens, which are copied into config only when their
 * count matches what the step expects. A failed device read stops the whole run and reports null,
 * except in the server and MQTT topic steps, which fall back to empty defaults. The IsReading flag
 * is shared state that refuses overlapping calls, and it is cleared on every exit path of the
 * task.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using UsbConfig.Model;

namespace UsbConfig
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        #region 获取设备数据
        /// <summary>
        /// Returns false at once if a read is already marked as in progress; otherwise it schedules
        /// the read and returns true. The real outcome reaches the caller only through
        /// onGetDeviceConfig, which gets either a filled copy of the configuration or null. The
        /// callback may itself be null, in which case nothing is reported.
        /// </summary>
        public bool GetDeviceConfig_TT19(Action<DeviceConfig> onGetDeviceConfig)
        {
            // Refuses overlapping calls so that two reads never share the USB link; the caller
            // gets false and no callback at all.
            if (IsReading)
            {
                return false;
            }
            IsReading = true;
            // The body is built here but only starts at _task.Start() below. It runs off the UI
            // thread, so every result is delivered through this.Dispatcher instead of calling the
            // callback directly.
            Task _task = new Task(() =>
            {

                // Called first inside the task, so it runs on the worker thread before any of the
                // number and date conversions below.
                SetCultureLanguage();
                // Catches anything the per-step try blocks do not, such as a bad integer in a step
                // without its own try, and turns it into a logged error and a null result.
                try
                {
                    // Filled in step by step. A property keeps the value it had after construction
                    // if its step is skipped, gets a reply with the wrong token count, or fails to
                    // convert; the server step is the exception, because it resets its fields
                    // first.
                    DeviceConfig config = new DeviceConfig(_Device);
                    // Each step allocates a fresh buffer sized for its reply (50, 64 or 100 bytes)
                    // and passes it by ref, so no bytes from an earlier reply are left in it.
                    byte[] _System_Data_Buff = null;
                    string[] tempResult = null;

                    // Only these four device types read the alarm limit block; for any other type,
                    // the temperature and humidity alarm lists and AlarmInterval are not touched.
                    if (_Device.DType == DeviceType.TT19 || _Device.DType == DeviceType.TT19SI || _Device.DType == DeviceType.TT19EX || _Device.DType == DeviceType.TT19SE)
                    {
                        #region ==A== 温度范围设置
                        // The first argument to TM_ReadDeviceData is the same 236 in every step.
                        // Only the request code changes between steps; BytesUtil.ToInt turns it
                        // into an int from its hex text.
                        _System_Data_Buff = new byte[50];
                        // A false return from the device read ends the run. The block resets the
                        // flag, posts null and ends the task. The same pattern repeats in every
                        // later step except the server and MQTT topic reads.
                        if (!TM_ReadDeviceData(236, BytesUtil.ToInt(BytesUtil.FromHexString("03000003")), ref _System_Data_Buff))
                        {
                            // Cleared before posting, so a new read can already be started by the
                            // time the UI sees the null result.
                            IsReading = false;
                            // BeginInvoke queues the callback on the window's UI thread and does
                            // not wait for it, so the task finishes independently of the UI.
                            this.Dispatcher.BeginInvoke(new Action(() =>
                            {
                                if (onGetDeviceConfig != null)
                                {
                                    onGetDeviceConfig(null);
                                }
                            }));
                            // Leaves only the task lambda. None of the later steps run, so a
                            // partly filled config is never delivered.
                            return;
                        }
                        // The whole buffer is decoded, including any bytes past the end of the
                        // reply, and GetCmdPackage turns the text into tokens. In every step,
                        // token 0 is never copied into config; values start at token 1.
                        tempResult = GetCmdPackage(Encoding.ASCII.GetString(_System_Data_Buff, 0, _System_Data_Buff.Length));
                        // Exactly six tokens are required; any other count, or a null result,
                        // skips the block silently and the read carries on. The high limit comes
                        // before the low one: tokens 1 and 2 are the temperature high and low
                        // limits, tokens 3 and 4 the humidity ones, and token 5 the alarm
                        // interval.
                        if (tempResult != null && tempResult.Length == 6)
                        {
                            // Replaces any existing list with a single entry instead of appending
                            // to it.
                            config.TemperatureAlarmList0 = new List<AlarmSetting>();
                            config.TemperatureAlarmList0.Add(new AlarmSetting()
                            {
                                L = ConvertExtension.ToDouble(tempResult[2]),
                                H = ConvertExtension.ToDouble(tempResult[1])
                            });

                            //湿度标准设置
                            config.HumidityAlarmList0 = new List<AlarmSetting>();
                            config.HumidityAlarmList0.Add(new AlarmSetting()
                            {
                                L = ConvertExtension.ToDouble(tempResult[4]),
                                H = ConvertExtension.ToDouble(tempResult[3])
                            });

                            // There is no local try here. If the token is not a plain integer,
                            // Convert.ToInt32 throws, which lands in the outer catch and reports
                            // null for the whole read.
                            config.AlarmInterval = Convert.ToInt32(tempResult[5]);
                        }
                        #endregion
                    }

                    #region ==B== 设备工作模式
                    _System_Data_Buff = new byte[50];
                    if (!TM_ReadDeviceData(236, BytesUtil.ToInt(BytesUtil.FromHexString("03000005")), ref _System_Data_Buff))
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
                    tempResult = GetCmdPackage(Encoding.ASCII.GetString(_System_Data_Buff, 0, _System_Data_Buff.Length));
                    // Two tokens are expected, with the mode as token 1.
                    if (tempResult != null && tempResult.Length == 2)
                    {
                        // A conversion failure is swallowed here, so WorkingMode stays as it was
                        // and the remaining steps continue; most later steps use the same local
                        // try.
                        try
                        {
                            config.WorkingMode = Convert.ToInt32(tempResult[1]);
                        }
                        catch (Exception) { }
                    }
                    #endregion

                    #region ==C== 当前设备时间
                    _System_Data_Buff = new byte[50];
                    if (!TM_ReadDeviceData(236, BytesUtil.ToInt(BytesUtil.FromHexString("03000006")), ref _System_Data_Buff))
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
                    tempResult = GetCmdPackage(Encoding.ASCII.GetString(_System_Data_Buff, 0, _System_Data_Buff.Length));
                    // Seven tokens: tokens 1 to 6 are the date and time fields, in the order they
                    // are joined below.
                    if (tempResult != null && tempResult.Length == 7)
                    {
                        try
                        {
                            // Each field goes through Convert.ToInt32 and back to text, which
                            // drops leading zeros, so "07" becomes "7". The pieces are joined as
                            // 1/2/3 4:5:6 and parsed by Convert.ToDateTime under the worker
                            // thread's current culture. DateTimeUtil.GetUTCTimestamp then converts
                            // the resulting DateTime. Any failure along the way leaves
                            // DeviceDateTime unchanged.
                            config.DeviceDateTime = DateTimeUtil.GetUTCTimestamp(Convert.ToDateTime((2000 + Convert.ToInt32(tempResult[1])).ToString() + "/" + Convert.ToInt32(tempResult[2]).ToString() + "/" + Convert.ToInt32(tempResult[3]).ToString() + " " + Convert.ToInt32(tempResult[4]).ToString() + ":" + Convert.ToInt32(tempResult[5]).ToString() + ":" + Convert.ToInt32(tempResult[6]).ToString()));
                        }
                        catch (Exception ex) { }
                    }
                    #endregion

                    #region ==D== 设备其他配置
                    _System_Data_Buff = new byte[50];
                    if (!TM_ReadDeviceData(236, BytesUtil.ToInt(BytesUtil.FromHexString("03000008")), ref _System_Data_Buff))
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
                    tempResult = GetCmdPackage(Encoding.ASCII.GetString(_System_Data_Buff, 0, _System_Data_Buff.Length));
                    // Eight tokens are expected. Tokens 2, 3 and 5 are decoded into settings, and
                    // all of tokens 1 to 7 are also kept together in Extend.
                    if (tempResult != null && tempResult.Length == 8)
                    {
                        try
                        {
                            // Only the exact text "1" counts as on; "01", " 1" or any other value
                            // gives false.
                            config.IsOpenACK = tempResult[2] == "1" ? true : false;
                            config.IsOpenButtonShutdown = tempResult[3] == "1" ? true : false;
                            // The same exact comparison limits TemperatureUnit to 1 or 0.
                            config.TemperatureUnit = (tempResult[5] == "1") ? 1 : 0;
                            // The tokens are joined with no separator, so the seven
                            // single-character tokens "1","0","1","0","1","0","0" give "1010100".
                            // A token longer than one character shifts the positions of every
                            // later one in Extend.
                            config.Extend = tempResult[1] + tempResult[2] + tempResult[3] + tempResult[4] + tempResult[5] + tempResult[6] + tempResult[7];
                        }
                        catch (Exception ex) { }
                    }
                    #endregion

                    #region ==E== APN配置（协议类型）
                    // A larger 64-byte buffer, because this reply carries the APN text.
                    _System_Data_Buff = new byte[64];
                    if (!TM_ReadDeviceData(236, BytesUtil.ToInt(BytesUtil.FromHexString("03000012")), ref _System_Data_Buff))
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
                    tempResult = GetCmdPackage(Encoding.ASCII.GetString(_System_Data_Buff, 0, _System_Data_Buff.Length));
                    // Four tokens: the type, the authentication type and the APN string. The
                    // assignments run in order, so if token 2 fails to convert, APNType is already
                    // set while APNAuthType and APN keep their old values.
                    if (tempResult != null && tempResult.Length == 4)
                    {
                        try
                        {
                            config.APNType = Convert.ToInt32(tempResult[1]);
                            config.APNAuthType = Convert.ToInt32(tempResult[2]);
                            config.APN = tempResult[3];
                        }
                        catch (Exception ex) { }
                    }
                    #endregion

                    #region ==F== APN账号密码
                    // 100 bytes, so the account name and the password fit in one reply.
                    _System_Data_Buff = new byte[100];
                    if (!TM_ReadDeviceData(236, BytesUtil.ToInt(BytesUtil.FromHexString("03000013")), ref _System_Data_Buff))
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
                    tempResult = GetCmdPackage(Encoding.ASCII.GetString(_System_Data_Buff, 0, _System_Data_Buff.Length));
                    // Three tokens: the name in token 1 and the password in token 2, both copied
                    // as raw text.
                    if (tempResult != null && tempResult.Length == 3)
                    {
                        try
                        {
                            config.APNName = tempResult[1];
                            config.APNPassword = tempResult[2];
                        }
                        catch (Exception ex) { }
                    }
                    #endregion

                    #region ==G== 获取 DNS
                    _System_Data_Buff = new byte[50];
                    if (!TM_ReadDeviceData(236, BytesUtil.ToInt(BytesUtil.FromHexString("03000014")), ref _System_Data_Buff))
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
                    tempResult = GetCmdPackage(Encoding.ASCII.GetString(_System_Data_Buff, 0, _System_Data_Buff.Length));
                    // Four tokens. DNS counts as enabled only when token 1 is exactly "1"; the two
                    // addresses are copied as text either way.
                    if (tempResult != null && tempResult.Length == 4)
                    {
                        try
                        {
                            config.IsEnableDns = tempResult[1] == "1" ? true : false;
                            config.DNS1 = tempResult[2];
                            config.DNS2 = tempResult[3];
                        }
                        catch (Exception ex) { }
                    }
                    #endregion

                    #region ==H== 获取 服务器IP 端口 鉴权
                    config.IP = "";
                    config.Port = 0;
                    config.MqttUserName = "";
                    config.MqttPassword = "";
                    config.MqttPublishTopic = "";
                    config.MqttSubscribeTopic = "";

                    _System_Data_Buff = new byte[100];
                    // Unlike most steps, a failed read here does not end the run: the defaults
                    // above stay and the remaining steps still run.
                    if (TM_ReadDeviceData(236, BytesUtil.ToInt(BytesUtil.FromHexString("03000015")), ref _System_Data_Buff))
                    {
                        tempResult = GetCmdPackage(Encoding.ASCII.GetString(_System_Data_Buff, 0, _System_Data_Buff.Length));
                        if (tempResult != null)
                        {
                            try
                            {
                                // The layout of the reply depends on config.Hardware, compared
                                // case-insensitively through ToUpper. HTTP is tested first, so a
                                // value containing both HTTP and MQTT is handled as HTTP.
                                if (config.Hardware.ToUpper().Contains("HTTP"))
                                {
                                    // At least four tokens are needed, and extra trailing tokens
                                    // are tolerated; token 1 is not used in any branch.
                                    if (tempResult.Length >= 4)
                                    {
                                        // For HTTP hardware, token 2 goes to HttpUrl and IP keeps
                                        // its empty default. HttpUrl is not reset above, so after
                                        // a failed read it keeps its earlier value.
                                        config.HttpUrl = tempResult[2];
                                        config.Port = Convert.ToInt32(tempResult[3]);
                                    }
                                }
                                else if (config.Hardware.ToUpper().Contains("MQTT"))
                                {
                                    // MQTT needs at least six tokens: host, port, then the user
                                    // name and password in tokens 4 and 5.
                                    if (tempResult.Length >= 6)
                                    {
                                        config.IP = tempResult[2];
                                        // If the port is not an integer, IP is already set, but
                                        // Port stays 0 and the credentials stay empty, because the
                                        // exception ends the branch here.
                                        config.Port = Convert.ToInt32(tempResult[3]);
                                        config.MqttUserName = tempResult[4];
                                        config.MqttPassword = tempResult[5];
                                    }
                                }
                                else
                                {
                                    // Any other hardware uses the plain host and port layout in
                                    // tokens 2 and 3.
                                    if (tempResult.Length >= 4)
                                    {
                                        config.IP = tempResult[2];
                                        config.Port = Convert.ToInt32(tempResult[3]);
                                    }
                                }
                            }
                            catch (Exception ex) { }
                        }
                    }
                    #endregion

                    #region ==I== 获取 MQTT主题
                    // Topics are read only for MQTT hardware. This check is outside any local try,
                    // so a null Hardware would throw here and go to the outer catch.
                    if (config.Hardware.ToUpper().Contains("MQTT"))
                    {
                        _System_Data_Buff = new byte[64];
                        // A failed read, or a reply with fewer than three tokens, leaves both
                        // topics as the empty strings set in step H.
                        if (TM_ReadDeviceData(236, BytesUtil.ToInt(BytesUtil.FromHexString("03000016")), ref _System_Data_Buff))
                        {
                            tempResult = GetCmdPackage(Encoding.ASCII.GetString(_System_Data_Buff, 0, _System_Data_Buff.Length));
                            if (tempResult != null && tempResult.Length >= 3)
                            {
                                try
                                {
                                    config.MqttPublishTopic = tempResult[1];
                                    config.MqttSubscribeTopic = tempResult[2];
                                }
                                catch (Exception ex) { }
                            }
                        }
                    }
                    #endregion

                    #region ==J== 数据组包间隔
                    _System_Data_Buff = new byte[50];
                    if (!TM_ReadDeviceData(236, BytesUtil.ToInt(BytesUtil.FromHexString("03000018")), ref _System_Data_Buff))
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
                    tempResult = GetCmdPackage(Encoding.ASCII.GetString(_System_Data_Buff, 0, _System_Data_Buff.Length));
                    // Two tokens, with the interval in token 1, stored as an int without any range
                    // check.
                    if (tempResult != null && tempResult.Length == 2)
                    {
                        try
                        {
                            config.Interval = Convert.ToInt32(tempResult[1]);
                        }
                        catch (Exception ex) { }
                    }
                    #endregion

                    #region ==K== 协议类型
                    _System_Data_Buff = new byte[50];
                    if (!TM_ReadDeviceData(236, BytesUtil.ToInt(BytesUtil.FromHexString("03000019")), ref _System_Data_Buff))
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
                    tempResult = GetCmdPackage(Encoding.ASCII.GetString(_System_Data_Buff, 0, _System_Data_Buff.Length));
                    // Two tokens; token 1 is kept as the numeric protocol type and is not checked
                    // against any list of values.
                    if (tempResult != null && tempResult.Length == 2)
                    {
                        try
                        {
                            config.ProtocolType = Convert.ToInt32(tempResult[1]);
                        }
                        catch (Exception ex) { }
                    }
                    #endregion

                    #region ==L== 光感报警设置
                    _System_Data_Buff = new byte[50];
                    if (!TM_ReadDeviceData(236, BytesUtil.ToInt(BytesUtil.FromHexString("03000022")), ref _System_Data_Buff))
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
                    tempResult = GetCmdPackage(Encoding.ASCII.GetString(_System_Data_Buff, 0, _System_Data_Buff.Length));
                    // Three tokens, with the high limit before the low one as in the temperature
                    // block. There is no local try, so any exception from these conversions ends
                    // the read through the outer catch.
                    if (tempResult != null && tempResult.Length == 3)
                    {
                        config.LightAlarmList = new List<AlarmSetting>();
                        config.LightAlarmList.Add(new AlarmSetting()
                        {
                            L = ConvertExtension.ToDouble(tempResult[2]),
                            H = ConvertExtension.ToDouble(tempResult[1])
                        });
                    }
                    #endregion

                    #region ==N== 震动报警设置
                    _System_Data_Buff = new byte[50];
                    if (!TM_ReadDeviceData(236, BytesUtil.ToInt(BytesUtil.FromHexString("03000023")), ref _System_Data_Buff))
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
                    tempResult = GetCmdPackage(Encoding.ASCII.GetString(_System_Data_Buff, 0, _System_Data_Buff.Length));
                    // Two tokens. Only an upper limit is stored, so the entry's L is left at its
                    // default.
                    if (tempResult != null && tempResult.Length == 2)
                    {
                        config.VibrationAlarmlist = new List<AlarmSetting>();
                        config.VibrationAlarmlist.Add(new AlarmSetting()
                        {
                            H = ConvertExtension.ToDouble(tempResult[1])
                        });
                    }
                    #endregion

                    #region ==F== 探头校准参数
                    _System_Data_Buff = new byte[50];
                    if (!TM_ReadDeviceData(236, BytesUtil.ToInt(BytesUtil.FromHexString("03000050")), ref _System_Data_Buff))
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
                    tempResult = GetCmdPackage(Encoding.ASCII.GetString(_System_Data_Buff, 0, _System_Data_Buff.Length));
                    // Four tokens: the on/off flag, the temperature offset and the humidity
                    // offset.
                    if (tempResult != null && tempResult.Length == 4)
                    {
                        try
                        {
                            // Token 1 is trimmed before the comparison, unlike the flags in
                            // earlier steps, so " 1" also counts as on.
                            config.IsOpenCalibration = tempResult[1].Trim() == "1" ? true : false;
                            // When calibration is off, both offsets are left unchanged, not set to
                            // zero.
                            if (config.IsOpenCalibration)
                            {
                                string _temperature = tempResult[2].Trim();
                                // Each offset drops its first and last characters and is negated
                                // when the first one was a minus sign. For example, "-2.50" has
                                // length 5, Substring(1, 3) gives "2.5", and the result is -2.5.
                                // An empty or one-character token throws inside Substring and is
                                // caught below, where the raw reply is logged.
                                if (_temperature.Substring(0, 1) == "-")
                                    config.TemperatureCalibration = ConvertExtension.ToDouble(_temperature.Substring(1, _temperature.Length - 2)) * -1;
                                else
                                    config.TemperatureCalibration = ConvertExtension.ToDouble(_temperature.Substring(1, _temperature.Length - 2));

                                string _humidity = tempResult[3].Trim();
                                // The humidity offset is parsed the same way; if the temperature
                                // offset already threw, this line is never reached.
                                if (_humidity.Substring(0, 1) == "-")
                                    config.HumidityCalibration = ConvertExtension.ToDouble(_humidity.Substring(1, _humidity.Length - 2)) * -1;
                                else
                                    config.HumidityCalibration = ConvertExtension.ToDouble(_humidity.Substring(1, _humidity.Length - 2));
                            }
                        }
                        catch (Exception ex) { LogHelper.WriteLog(LogFile.Error, "ERROR 050 =>" + Encoding.ASCII.GetString(_System_Data_Buff, 0, _System_Data_Buff.Length)); }
                    }
                    #endregion

                    // The second probe's calibration and alarm limits are read only for TT19EX and
                    // TT19SE; for other types those properties are not touched.
                    if (_Device.DType == DeviceType.TT19EX || _Device.DType == DeviceType.TT19SE)
                    {
                        #region ==G== 温控探头校准
                        _System_Data_Buff = new byte[50];
                        if (!TM_ReadDeviceData(236, BytesUtil.ToInt(BytesUtil.FromHexString("03000052")), ref _System_Data_Buff))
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
                        tempResult = GetCmdPackage(Encoding.ASCII.GetString(_System_Data_Buff, 0, _System_Data_Buff.Length));
                        // Three tokens: the flag and a single temperature offset, decoded exactly
                        // like the first probe's.
                        if (tempResult != null && tempResult.Length == 3)
                        {
                            try
                            {
                                config.IsOpenCalibration1 = tempResult[1].Trim() == "1" ? true : false;
                                if (config.IsOpenCalibration1)
                                {
                                    string _temperature = tempResult[2].Trim();
                                    if (_temperature.Substring(0, 1) == "-")
                                        config.TemperatureCalibration1 = ConvertExtension.ToDouble(_temperature.Substring(1, _temperature.Length - 2)) * -1;
                                    else
                                        config.TemperatureCalibration1 = ConvertExtension.ToDouble(_temperature.Substring(1, _temperature.Length - 2));
                                }
                            }
                            catch (Exception ex) { LogHelper.WriteLog(LogFile.Error, "ERROR 052 =>" + Encoding.ASCII.GetString(_System_Data_Buff, 0, _System_Data_Buff.Length)); }
                        }
                        #endregion

                        #region ==H== 温控探头温度报警
                        _System_Data_Buff = new byte[50];
                        if (!TM_ReadDeviceData(236, BytesUtil.ToInt(BytesUtil.FromHexString("03000054")), ref _System_Data_Buff))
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
                        tempResult = GetCmdPackage(Encoding.ASCII.GetString(_System_Data_Buff, 0, _System_Data_Buff.Length));
                        // Four tokens: the high limit, the low limit and the second probe's alarm
                        // interval. None of these conversions has a local try.
                        if (tempResult != null && tempResult.Length == 4)
                        {
                            config.TemperatureAlarmList1 = new List<AlarmSetting>();
                            config.TemperatureAlarmList1.Add(new AlarmSetting()
                            {
                                L = ConvertExtension.ToDouble(tempResult[2]),
                                H = ConvertExtension.ToDouble(tempResult[1])
                            });

                            config.AlarmInterval1 = Convert.ToInt32(tempResult[3]);
                        }
                        #endregion
                    }

                    #region ==L== LoRa 飞行模式
                    _System_Data_Buff = new byte[50];
                    if (!TM_ReadDeviceData(236, BytesUtil.ToInt(BytesUtil.FromHexString("03000060")), ref _System_Data_Buff))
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
                    tempResult = GetCmdPackage(Encoding.ASCII.GetString(_System_Data_Buff, 0, _System_Data_Buff.Length));
                    // Four tokens. Flight mode is enabled only when token 1 is exactly "1", and
                    // tokens 2 and 3 go to InFlight and OutFlight as integers. A bad integer is
                    // logged along with the raw reply, and the assignments made before it stay.
                    if (tempResult != null && tempResult.Length == 4)
                    {
                        try
                        {
                            config.IsEnableFlight = tempResult[1] == "1" ? true : false;
                            config.InFlight = Convert.ToInt32(tempResult[2]);
                            config.OutFlight = Convert.ToInt32(tempResult[3]);
                        }
                        catch (Exception ex) { LogHelper.WriteLog(LogFile.Error, "ERROR 060 =>" + Encoding.ASCII.GetString(_System_Data_Buff, 0, _System_Data_Buff.Length)); }
                    }
                    #endregion

                    #region ==N== 复包次数
                    _System_Data_Buff = new byte[50];
                    if (!TM_ReadDeviceData(236, BytesUtil.ToInt(BytesUtil.FromHexString("03000070")), ref _System_Data_Buff))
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
                    tempResult = GetCmdPackage(Encoding.ASCII.GetString(_System_Data_Buff, 0, _System_Data_Buff.Length));
                    // Two tokens, with the count in token 1.
                    if (tempResult != null && tempResult.Length == 2)
                    {
                        try
                        {
                            config.MultiplePackagesCount = Convert.ToInt32(tempResult[1]);
                        }
                        catch (Exception ex) { }
                    }
                    #endregion

                    #region 设置启动的GPS工作时间,单位秒数,0则为关闭本功能
                    _System_Data_Buff = new byte[50];
                    if (!TM_ReadDeviceData(236, BytesUtil.ToInt(BytesUtil.FromHexString("03000201")), ref _System_Data_Buff))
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
                    tempResult = GetCmdPackage(Encoding.ASCII.GetString(_System_Data_Buff, 0, _System_Data_Buff.Length));
                    if (tempResult != null && tempResult.Length == 2)
                    {
                        // There is no local try here either, so a non-integer value ends the whole
                        // read with null at this last step, after every other setting has been
                        // read.
                        config.GpsOpenTime = Convert.ToInt32(tempResult[1]);
                    }
                    #endregion
                    // Reached only if every device read that can end the run succeeded, whatever
                    // happened during parsing.
                    IsReading = false;
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        if (onGetDeviceConfig != null)
                        {
                            // The callback receives config.Clone() cast back to DeviceConfig, not
                            // the object this task filled in.
                            onGetDeviceConfig((DeviceConfig)config.Clone());
                        }
                    }));
                }
                catch (Exception ex)
                {
                    // Only the type name and the exception message are logged, not the stack trace
                    // or the raw reply.
                    LogHelper.WriteLog(LogFile.Error, this.GetType().ToString() + " GetDeviceConfig_TT19 => " + ex.Message);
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
            // Start queues the body to run asynchronously; this method does not wait for it.
            _task.Start();
            // True means only that the read was started; success or failure is reported later
            // through onGetDeviceConfig.
            return true;
        }
        #endregion
    }
}
