/*
 * Reads and writes a recorder's settings over USB, one parameter group per request, so the UI
 * thread never waits on the device. GetDeviceConfig_WF sends a fixed series of CMD_GetParam
 * requests, splits each ASCII reply with GetCmdPackage and copies the fields into a
 * Model.DeviceConfig. SetDeviceConfig_WF sends "*password,code,fields#" frames with CMD_SetParam,
 * then reads the device back through GetDeviceConfig. Both methods run on a worker task, use
 * IsReading or IsSaving as a busy flag, and report once through Dispatcher.BeginInvoke: a config
 * or true on success, null or false on the first failure. Which groups are sent depends on
 * _Device.DType.
 */
using com.ixtezo.util;
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows;
using System.Linq.Expressions;

namespace UsbConfig
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindow
    {
        /// <summary>
        /// 温湿度设备配置
        /// </summary>
        public bool GetDeviceConfig_WF(Action<Model.DeviceConfig> onGetDeviceConfig)
        {
            // A read already in progress makes the call return false without starting a task or
            // calling the callback. Otherwise the flag is raised here, before the task exists, so
            // a second click that arrives before the task starts is refused.
            if (IsReading) { return false; }
            IsReading = true;
            // The task is built first and started after the lambda, so every device read below
            // runs off the UI thread. Results go back to the UI thread only through
            // Dispatcher.BeginInvoke.
            new System.Threading.Tasks.Task(() =>
            {
                SetCultureLanguage();
                try
                {
                    // Fields whose reply is missing, has the wrong field count or fails to parse
                    // keep whatever value this constructor gave them. Each block swallows its own
                    // parse errors, so one bad group never stops the read of the others.
                    Model.DeviceConfig _config = new Model.DeviceConfig(_Device);
                    byte[] DataArry = null;
                    #region 获取设备报警参数

                    #region 温度
                    // The buffer size caps how many reply bytes are decoded. Later groups with
                    // longer text, such as the server address, WiFi credentials and IP settings,
                    // use 100 or 150 bytes instead.
                    DataArry = new byte[50];
                    // Every read follows the same pattern: a failed transfer resets IsReading,
                    // hands null to the callback on the UI thread and ends the task. The remaining
                    // groups are then not read at all.
                    if (!this.TM_ReadDeviceData(eUsbCmd.CMD_GetParam, BytesUtil.ToInt(BytesUtil.FromHexString("03000003")), ref DataArry))
                    {
                        IsReading = false;
                        this.Dispatcher.BeginInvoke(new Action(() => { if (onGetDeviceConfig != null) onGetDeviceConfig(null); }));
                        return;
                    }
                    // The whole buffer is decoded as ASCII, including any unused tail. Only
                    // replies with exactly the expected field count are used.
                    string[] rspParamsArry = GetCmdPackage(System.Text.Encoding.ASCII.GetString(DataArry, 0, DataArry.Length));
                    // Field 0 is never read. Fields 1 and 2 hold the temperature high and low
                    // limits, 3 and 4 the humidity high and low limits, and 5 the alarm interval.
                    if (rspParamsArry != null && rspParamsArry.Length == 6)
                    {
                        //WF501B wf502b支持
                        if (_Device.DType == Model.DeviceType.WF501B || _Device.DType == Model.DeviceType.WF502B || _Device.DType == Model.DeviceType.WF503B|| _Device.DType == Model.DeviceType.WF503C)
                        {
                            // The B and C models are the only ones that fill HumidityAlarmList0.
                            // Each list holds a single AlarmSetting, which SetDeviceConfig_WF
                            // later reads back as element [0].
                            try
                            {
                                _config.TemperatureAlarmList0 = new List<Model.AlarmSetting>();
                                _config.TemperatureAlarmList0.Add(new Model.AlarmSetting { L = rspParamsArry[2].ToDouble(), H = rspParamsArry[1].ToDouble() });

                                _config.HumidityAlarmList0 = new List<Model.AlarmSetting>();
                                _config.HumidityAlarmList0.Add(new Model.AlarmSetting { L = rspParamsArry[4].ToDouble(), H = rspParamsArry[3].ToDouble() });

                                _config.AlarmInterval = Convert.ToInt32(rspParamsArry[5]);
                            }
                            catch (Exception) { }
                        }
                        else
                        {
                            // Other models take only the temperature limits and the interval.
                            // HumidityAlarmList0 stays as the constructor left it.
                            try
                            {
                                _config.TemperatureAlarmList0 = new List<Model.AlarmSetting>();
                                _config.TemperatureAlarmList0.Add(new Model.AlarmSetting { L = rspParamsArry[2].ToDouble(), H = rspParamsArry[1].ToDouble() });

                                _config.AlarmInterval = Convert.ToInt32(rspParamsArry[5]);
                            }
                            catch (Exception) { }
                        }
                    }
                    #endregion

                    #region 获取设备系统时间
                    DataArry = new byte[50];
                    if (!this.TM_ReadDeviceData(eUsbCmd.CMD_GetParam, BytesUtil.ToInt(BytesUtil.FromHexString("03000006")), ref DataArry))
                    {
                        IsReading = false;
                        this.Dispatcher.BeginInvoke(new Action(() => { if (onGetDeviceConfig != null) onGetDeviceConfig(null); }));
                        return;
                    }
                    rspParamsArry = GetCmdPackage(System.Text.Encoding.ASCII.GetString(DataArry, 0, DataArry.Length));
                    // Fields 1 to 6 are joined as "f1/f2/f3 f4:f5:f6". Each is first passed
                    // through Convert.ToInt32, so leading zeros are dropped, and the text is then
                    // parsed with the thread's current culture.
                    if (rspParamsArry != null && rspParamsArry.Length == 7)
                    {
                        try
                        {
                            _config.DeviceDateTime = DateTimeUtil.GetUTCTimestamp(Convert.ToDateTime((2000 + Convert.ToInt32(rspParamsArry[1])).ToString() + "/" + Convert.ToInt32(rspParamsArry[2]).ToString() + "/" + Convert.ToInt32(rspParamsArry[3]).ToString() + " " + Convert.ToInt32(rspParamsArry[4]).ToString() + ":" + Convert.ToInt32(rspParamsArry[5]).ToString() + ":" + Convert.ToInt32(rspParamsArry[6]).ToString()));
                        }
                        catch (Exception) { }
                    }

                    #endregion

                    #region 获取其他参数
                    DataArry = new byte[50];
                    if (!this.TM_ReadDeviceData(eUsbCmd.CMD_GetParam, BytesUtil.ToInt(BytesUtil.FromHexString("03000008")), ref DataArry))
                    {
                        IsReading = false;
                        this.Dispatcher.BeginInvoke(new Action(() => { if (onGetDeviceConfig != null) onGetDeviceConfig(null); }));
                        return;
                    }
                    rspParamsArry = GetCmdPackage(System.Text.Encoding.ASCII.GetString(DataArry, 0, DataArry.Length));
                    // Only fields 2 and 3 are decoded into flags. Extend keeps fields 1 to 7
                    // joined in order, so SetDeviceConfig_WF can rebuild the 008 frame while
                    // leaving the other positions as the device reported them.
                    if (rspParamsArry != null && rspParamsArry.Length == 8)
                    {
                        try
                        {
                            _config.IsOpenACK = rspParamsArry[2] == "1" ? true : false;
                            // Field 3 equal to "1" gives TemperatureUnit 1; any other text gives
                            // 0.
                            _config.TemperatureUnit = (rspParamsArry[3] == "1" ? true : false) ? 1 : 0;
                            _config.Extend = rspParamsArry[1] + rspParamsArry[2] + rspParamsArry[3] + rspParamsArry[4] + rspParamsArry[5] + rspParamsArry[6] + rspParamsArry[7];
                        }
                        catch (Exception)
                        {
                        }
                    }
                    // Only WF503C reads the CO2 limits, with field 1 as the high limit and field 2
                    // as the low limit. For other types CO2Alarmlist stays as the constructor left
                    // it.
                    if (_Device.DType == Model.DeviceType.WF503C)
                    {
                        DataArry = new byte[50];
                        if (!this.TM_ReadDeviceData(eUsbCmd.CMD_GetParam, BytesUtil.ToInt(BytesUtil.FromHexString("03000013")), ref DataArry))
                        {
                            IsReading = false;
                            this.Dispatcher.BeginInvoke(new Action(() => { if (onGetDeviceConfig != null) onGetDeviceConfig(null); }));
                            return;
                        }

                        rspParamsArry = GetCmdPackage(System.Text.Encoding.ASCII.GetString(DataArry, 0, DataArry.Length));
                        if (rspParamsArry != null && rspParamsArry.Length == 4)
                        {
                            try
                            {
                                _config.CO2Alarmlist = new List<Model.AlarmSetting>();
                                _config.CO2Alarmlist.Add(new Model.AlarmSetting { L = rspParamsArry[2].ToDouble(), H = rspParamsArry[1].ToDouble() });
                            }
                            catch (Exception)
                            {
                            }
                        }
                    }

                    DataArry = new byte[50];
                    // The protocol must be read before the address group below. That group uses
                    // ProtocolType to decide whether its field 2 goes to HttpUrl or to IP.
                    if (!this.TM_ReadDeviceData(eUsbCmd.CMD_GetParam, BytesUtil.ToInt(BytesUtil.FromHexString("03000019")), ref DataArry))
                    {
                        IsReading = false;
                        this.Dispatcher.BeginInvoke(new Action(() => { if (onGetDeviceConfig != null) onGetDeviceConfig(null); }));
                        return;
                    }
                  
                    rspParamsArry = GetCmdPackage(System.Text.Encoding.ASCII.GetString(DataArry, 0, DataArry.Length));
                    if (rspParamsArry != null && rspParamsArry.Length == 2)
                    {
                        try
                        {
                            _config.ProtocolType = Convert.ToInt32(rspParamsArry[1]);
                        }
                        catch (Exception)
                        {
                        }
                    }

                    DataArry = new byte[100];
                    if (!this.TM_ReadDeviceData(eUsbCmd.CMD_GetParam, BytesUtil.ToInt(BytesUtil.FromHexString("03000015")), ref DataArry))
                    {
                        IsReading = false;
                        this.Dispatcher.BeginInvoke(new Action(() => { if (onGetDeviceConfig != null) onGetDeviceConfig(null); }));
                        return;
                    }

                    rspParamsArry = GetCmdPackage(System.Text.Encoding.ASCII.GetString(DataArry, 0, DataArry.Length));
                    if (rspParamsArry != null && rspParamsArry.Length == 4)
                    {
                        try
                        {
                            // With ProtocolType 2, field 2 is stored as HttpUrl; with any other
                            // value it is stored as IP. Field 3 is the port in both cases.
                            if (_config.ProtocolType == 2)
                            {
                                _config.HttpUrl = rspParamsArry[2];
                                _config.Port = Convert.ToInt32(rspParamsArry[3]);
                            }
                            else
                            {
                                _config.IP = rspParamsArry[2];
                                _config.Port = Convert.ToInt32(rspParamsArry[3]);
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }

                    DataArry = new byte[50];
                    if (!this.TM_ReadDeviceData(eUsbCmd.CMD_GetParam, BytesUtil.ToInt(BytesUtil.FromHexString("03000018")), ref DataArry))
                    {
                        IsReading = false;
                        this.Dispatcher.BeginInvoke(new Action(() => { if (onGetDeviceConfig != null) onGetDeviceConfig(null); }));
                        return;
                    }

                    rspParamsArry = GetCmdPackage(System.Text.Encoding.ASCII.GetString(DataArry, 0, DataArry.Length));
                    if (rspParamsArry != null && rspParamsArry.Length == 2)
                    {
                        try
                        {
                            _config.Interval = Convert.ToInt32(rspParamsArry[1]);
                        }
                        catch (Exception)
                        {
                        }
                    }

                    DataArry = new byte[150];
                    if (!this.TM_ReadDeviceData(eUsbCmd.CMD_GetParam, BytesUtil.ToInt(BytesUtil.FromHexString("03000020")), ref DataArry))
                    {
                        IsReading = false;
                        this.Dispatcher.BeginInvoke(new Action(() => { if (onGetDeviceConfig != null) onGetDeviceConfig(null); }));
                        return;

                    }

                    rspParamsArry = GetCmdPackage(System.Text.Encoding.ASCII.GetString(DataArry, 0, DataArry.Length));
                    // Field 1 is the WiFi name and field 2 the password. A value containing a
                    // comma would give more than three fields, and the group would then be
                    // skipped.
                    if (rspParamsArry != null && rspParamsArry.Length == 3)
                    {
                        try
                        {
                            _config.WiFi = rspParamsArry[1];
                            _config.WiFiPassword = rspParamsArry[2];
                        }
                        catch (Exception)
                        {
                        }
                    }

                    DataArry = new byte[150];
                    if (!this.TM_ReadDeviceData(eUsbCmd.CMD_GetParam, BytesUtil.ToInt(BytesUtil.FromHexString("03000021")), ref DataArry))
                    {
                        IsReading = false;
                        this.Dispatcher.BeginInvoke(new Action(() => { if (onGetDeviceConfig != null) onGetDeviceConfig(null); }));
                        return;
                    }

                    rspParamsArry = GetCmdPackage(System.Text.Encoding.ASCII.GetString(DataArry, 0, DataArry.Length));
                    // Field 1 is the DHCP/IP type as an integer; fields 2 to 4 are the IP address,
                    // subnet mask and gateway, kept as text.
                    if (rspParamsArry != null && rspParamsArry.Length == 5)
                    {
                        try
                        {
                            _config.DHCPIPType = Convert.ToInt32(rspParamsArry[1]);
                            _config.IPAddress = rspParamsArry[2];
                            _config.SubnetMask = rspParamsArry[3];
                            _config.GatewayAddress = rspParamsArry[4];
                        }
                        catch (Exception)
                        {
                        }
                    }

                    DataArry = new byte[150];
                    if (!this.TM_ReadDeviceData(eUsbCmd.CMD_GetParam, BytesUtil.ToInt(BytesUtil.FromHexString("03000022")), ref DataArry))
                    {
                        IsReading = false;
                        this.Dispatcher.BeginInvoke(new Action(() => { if (onGetDeviceConfig != null) onGetDeviceConfig(null); }));
                        return;
                    }

                    rspParamsArry = GetCmdPackage(System.Text.Encoding.ASCII.GetString(DataArry, 0, DataArry.Length));
                    // DNS counts as enabled only when field 1 is exactly "1".
                    if (rspParamsArry != null && rspParamsArry.Length == 4)
                    {
                        try
                        {
                            _config.IsEnableDns = rspParamsArry[1] == "1" ? true : false;
                            _config.DNS1 = rspParamsArry[2];
                            _config.DNS2 = rspParamsArry[3];
                        }
                        catch (Exception)
                        {
                        }
                    }

                    DataArry = new byte[50];
                    if (!this.TM_ReadDeviceData(eUsbCmd.CMD_GetParam, BytesUtil.ToInt(BytesUtil.FromHexString("03000036")), ref DataArry))
                    {
                        IsReading = false;
                        this.Dispatcher.BeginInvoke(new Action(() => { if (onGetDeviceConfig != null) onGetDeviceConfig(null); }));
                        return;
                    }

                    rspParamsArry = GetCmdPackage(System.Text.Encoding.ASCII.GetString(DataArry, 0, DataArry.Length));
                    if (rspParamsArry != null && rspParamsArry.Length == 2)
                    {
                        try
                        {
                            _config.BuzzeringTime = Convert.ToInt32(rspParamsArry[1]);
                        }
                        catch (Exception)
                        {
                        }
                    }

                    //WF502 支持
                    if (_Device.DType == Model.DeviceType.WF502 || _Device.DType == Model.DeviceType.WF502B || _Device.DType == Model.DeviceType.WF503L || _Device.DType == Model.DeviceType.WF503B|| _Device.DType == Model.DeviceType.WF503C)
                    {
                        DataArry = new byte[50];
                        // This request is sent only for the model types in the condition above.
                        // For other types MultiplePackagesCount is neither read nor written.
                        if (!this.TM_ReadDeviceData(eUsbCmd.CMD_GetParam, BytesUtil.ToInt(BytesUtil.FromHexString("03000070")), ref DataArry))
                        {
                            IsReading = false;
                            this.Dispatcher.BeginInvoke(new Action(() => { if (onGetDeviceConfig != null) onGetDeviceConfig(null); }));
                            return;
                        }

                        rspParamsArry = GetCmdPackage(System.Text.Encoding.ASCII.GetString(DataArry, 0, DataArry.Length));
                        if (rspParamsArry != null && rspParamsArry.Length == 2)
                        {
                            try
                            {
                                _config.MultiplePackagesCount = Convert.ToInt32(rspParamsArry[1]);
                            }
                            catch (Exception)
                            {
                            }
                        }
                    }

                    DataArry = new byte[50];
                    if (!this.TM_ReadDeviceData(eUsbCmd.CMD_GetParam, BytesUtil.ToInt(BytesUtil.FromHexString("03000050")), ref DataArry))
                    {
                        IsReading = false;
                        this.Dispatcher.BeginInvoke(new Action(() => { if (onGetDeviceConfig != null) onGetDeviceConfig(null); }));
                        return;
                    }

                    rspParamsArry = GetCmdPackage(System.Text.Encoding.ASCII.GetString(DataArry, 0, DataArry.Length));
                    if (rspParamsArry != null && rspParamsArry.Length == 4)
                    {
                        try
                        {
                            // The offsets are parsed only when field 1 is "1" after trimming. When
                            // it is not, both offsets keep the constructor's values.
                            _config.IsOpenCalibration = rspParamsArry[1].Trim() == "1" ? true : false;
                            if (_config.IsOpenCalibration)
                            {
                                string tstr = rspParamsArry[2].Trim();
                                // Each offset drops its first and last characters, parses what is
                                // left, and negates it when the first character is '-'. A value
                                // shorter than two characters throws and lands in the catch below.
                                if (tstr.Substring(0, 1) == "-")
                                {
                                    _config.TemperatureCalibration = tstr.Substring(1, tstr.Length - 2).ToDouble() * -1;
                                }
                                else
                                {
                                    _config.TemperatureCalibration = tstr.Substring(1, tstr.Length - 2).ToDouble();
                                }
                                string hstr = rspParamsArry[3].Trim();
                                if (hstr.Substring(0, 1) == "-")
                                {
                                    _config.HumidityCalibration = hstr.Substring(1, hstr.Length - 2).ToDouble() * -1;
                                }
                                else
                                {
                                    _config.HumidityCalibration = hstr.Substring(1, hstr.Length - 2).ToDouble();
                                }
                            }
                        }
                        catch (Exception)
                        {
                            // This is the only per-group failure that is logged. The raw reply
                            // buffer is written out so that the unexpected calibration text can be
                            // seen.
                            LogHelper.WriteLog(LogFile.Error, "ERROR 050 =>" + System.Text.Encoding.ASCII.GetString(DataArry, 0, DataArry.Length));
                        }
                    }
                    #endregion
                    #endregion

                    IsReading = false;
                    // The callback gets the result of Clone, not _config itself.
                    this.Dispatcher.BeginInvoke(new Action(() => { if (onGetDeviceConfig != null) onGetDeviceConfig((Model.DeviceConfig)_config.Clone()); }));
                }
                catch (Exception ex)
                {
                    // Anything not caught inside a group, for example an exception thrown by
                    // TM_ReadDeviceData or GetCmdPackage, ends up here. It is logged and reported
                    // as null, like a failed transfer.
                    LogHelper.WriteLog(LogFile.Error, this.GetType().ToString() + " GetDeviceConfig_WF501 => " + ex.Message + ex.StackTrace);
                    IsReading = false;
                    this.Dispatcher.BeginInvoke(new Action(() => { if (onGetDeviceConfig != null) onGetDeviceConfig(null); }));
                }
            }).Start();
            // True means only that the background read was started; the configuration or null
            // arrives later through the callback.
            return true;
        }

        /// <summary>
        /// Writes every setting group from config to the device in a fixed order, then confirms by
        /// starting a device read. Returns false at once if a save is already running. Otherwise
        /// the true or false result arrives through onSetDeviceConfig on the UI thread. The first
        /// failed write stops the sequence, so earlier groups stay written and later ones are never
        /// sent. config must have TemperatureAlarmList0[0], a non-null Extend of at least seven
        /// characters, IP and, for WF503C, CO2Alarmlist[0]; otherwise the outer catch reports
        /// false.
        /// </summary>
        public bool SetDeviceConfig_WF(Model.DeviceConfig config, Action<bool> onSetDeviceConfig)
        {
            // Same busy guard as the read path, but using IsSaving, so a read and a save are not
            // blocked by each other's flag.
            if (IsSaving) { return false; }
            IsSaving = true;
            new System.Threading.Tasks.Task(() =>
            {
                SetCultureLanguage();
                try
                {
                    byte[] CmdByteArry = null;

                    // The device ID is sent only in factory mode, as code 002. In normal mode
                    // config.ID is ignored.
                    if (IsFactory)
                    {
                        #region 设置设备ID
                        // Every write frame is ASCII "*{Password},{code},{fields}#", sent with
                        // CMD_SetParam to the same address. The device tells the groups apart by
                        // the three-digit code only.
                        CmdByteArry = System.Text.Encoding.ASCII.GetBytes(string.Format("*{0},002,{1}#", Password, config.ID));
                        if (!this.TM_WriteDeviceData(eUsbCmd.CMD_SetParam, 0x10000000, CmdByteArry))
                        {
                            IsSaving = false;
                            this.Dispatcher.BeginInvoke(new Action(() => { if (onSetDeviceConfig != null) onSetDeviceConfig(false); }));
                            return;
                        }
                        #endregion
                    }

                    #region 设置报警参数
                    if (_Device.DType == Model.DeviceType.WF501B || _Device.DType == Model.DeviceType.WF502B || _Device.DType == Model.DeviceType.WF503B|| _Device.DType == Model.DeviceType.WF503C)
                    {
                        // Field order matches the read side: temperature high, temperature low,
                        // humidity high, humidity low, interval. For example, with H=30, L=10,
                        // humidity 80/20 and interval 5, the fields are "30,10,80,20,5". The
                        // numbers are formatted with the current culture.
                        CmdByteArry = System.Text.Encoding.ASCII.GetBytes(string.Format("*{0},003,{1},{2},{3},{4},{5}#", new object[] { Password, config.TemperatureAlarmList0[0].H, config.TemperatureAlarmList0[0].L, config.HumidityAlarmList0[0].H, config.HumidityAlarmList0[0].L, config.AlarmInterval }));
                    }
                    else
                    {
                        // Models without humidity still send five fields, with the two humidity
                        // positions left empty.
                        CmdByteArry = System.Text.Encoding.ASCII.GetBytes(string.Format("*{0},003,{1},{2},,,{3}#", new object[] { Password, config.TemperatureAlarmList0[0].H, config.TemperatureAlarmList0[0].L, config.AlarmInterval }));
                    }
                    if (!this.TM_WriteDeviceData(eUsbCmd.CMD_SetParam, 0x10000000, CmdByteArry))
                    {
                        IsSaving = false;
                        this.Dispatcher.BeginInvoke(new Action(() => { if (onSetDeviceConfig != null) onSetDeviceConfig(false); }));
                        return;
                    }
                    // The device clock is set from the PC's UTC time, not from
                    // config.DeviceDateTime. The year is sent as two digits and every part is
                    // zero-padded.
                    DateTime nowDateTime = DateTime.UtcNow;
                    CmdByteArry = System.Text.Encoding.ASCII.GetBytes(string.Format("*{0},006,{1},{2},{3},{4},{5},{6}#", Password, nowDateTime.ToString("yy"), nowDateTime.ToString("MM"), nowDateTime.ToString("dd"), nowDateTime.ToString("HH"), nowDateTime.ToString("mm"), nowDateTime.ToString("ss")));
                    if (!this.TM_WriteDeviceData(eUsbCmd.CMD_SetParam, 0x10000000, CmdByteArry))
                    {
                        IsSaving = false;
                        this.Dispatcher.BeginInvoke(new Action(() => { if (onSetDeviceConfig != null) onSetDeviceConfig(false); }));
                        return;
                    }

                    #endregion

                    #region 其他属性
                    // Rebuilds the seven-character option string: Extend[0] is kept, position 1
                    // becomes the ACK flag, position 2 the unit flag, and positions 3 to 6 are
                    // kept. For example, Extend "0100000" with IsOpenACK false and TemperatureUnit
                    // 1 gives "0" + "0" + "1" + "0000" = "0010000".
                    string extstr = config.Extend.Substring(0, 1) + (config.IsOpenACK ? "1" : "0") + (config.TemperatureUnit == 1 ? "1" : "0") + config.Extend.Substring(3, 4);
                    CmdByteArry = System.Text.Encoding.ASCII.GetBytes(string.Format("*{0},008,{1}#", Password, extstr));
                    if (!this.TM_WriteDeviceData(eUsbCmd.CMD_SetParam, 0x10000000, CmdByteArry))
                    {
                        IsSaving = false;
                        this.Dispatcher.BeginInvoke(new Action(() => { if (onSetDeviceConfig != null) onSetDeviceConfig(false); }));
                        return;
                    }

                    if (_Device.DType == Model.DeviceType.WF503C)
                    {
                        // Sends the CO2 high and low limits from the first list entry, followed by
                        // a constant 1 as the third field.
                        CmdByteArry = System.Text.Encoding.ASCII.GetBytes(string.Format("*{0},013,{1},{2},{3}#", new object[] { Password, config.CO2Alarmlist[0].H, config.CO2Alarmlist[0].L, 1 }));
                        if (!this.TM_WriteDeviceData(eUsbCmd.CMD_SetParam, 0x10000000, CmdByteArry))
                        {
                            IsSaving = false;
                            this.Dispatcher.BeginInvoke(new Action(() => { if (onSetDeviceConfig != null) onSetDeviceConfig(false); }));
                            return;
                        }
                    }
                    // The protocol is written before the address so the device has the new
                    // protocol when the 015 frame arrives.
                    CmdByteArry = System.Text.Encoding.ASCII.GetBytes(string.Format("*{0},019,{1}#", Password, config.ProtocolType));
                    if (!this.TM_WriteDeviceData(eUsbCmd.CMD_SetParam, 0x10000000, CmdByteArry))
                    {
                        IsSaving = false;
                        this.Dispatcher.BeginInvoke(new Action(() => { if (onSetDeviceConfig != null) onSetDeviceConfig(false); }));
                        return;
                    }

                    string addrstr = $"*{Password},015,{ (System.Text.RegularExpressions.Regex.IsMatch(config.ProtocolType == 2 ? config.HttpUrl : config.IP, "^((2[0-4]\\d|25[0-5]|[01]?\\d\\d?)\\.){3}(2[0-4]\\d|25[0-5]|[01]?\\d\\d?)$") ? 0 : 1) },{(config.ProtocolType == 2 ? config.HttpUrl : config.IP)},{ config.Port}#";
                    CmdByteArry = System.Text.Encoding.ASCII.GetBytes(addrstr);
                    if (!this.TM_WriteDeviceData(eUsbCmd.CMD_SetParam, 0x10000000, CmdByteArry))
                    {
                        IsSaving = false;
                        this.Dispatcher.BeginInvoke(new Action(() => { if (onSetDeviceConfig != null) onSetDeviceConfig(false); }));
                        return;
                    }
                    CmdByteArry = System.Text.Encoding.ASCII.GetBytes(string.Format("*{0},018,{1}#", Password, config.Interval));
                    if (!this.TM_WriteDeviceData(eUsbCmd.CMD_SetParam, 0x10000000, CmdByteArry))
                    {
                        IsSaving = false;
                        this.Dispatcher.BeginInvoke(new Action(() => { if (onSetDeviceConfig != null) onSetDeviceConfig(false); }));
                        return;
                    }
                    // The WiFi name and password go in unescaped. The read side splits on the same
                    // separators.
                    CmdByteArry = System.Text.Encoding.ASCII.GetBytes(string.Format("*{0},020,{1},{2}#", Password, config.WiFi, config.WiFiPassword));
                    if (!this.TM_WriteDeviceData(eUsbCmd.CMD_SetParam, 0x10000000, CmdByteArry))
                    {
                        IsSaving = false;
                        this.Dispatcher.BeginInvoke(new Action(() => { if (onSetDeviceConfig != null) onSetDeviceConfig(false); }));
                        return;
                    }
                    CmdByteArry = System.Text.Encoding.ASCII.GetBytes(string.Format("*{0},021,{1},{2},{3},{4}#", new object[] { Password, config.DHCPIPType, config.IPAddress, config.SubnetMask, config.GatewayAddress }));
                    if (!this.TM_WriteDeviceData(eUsbCmd.CMD_SetParam, 0x10000000, CmdByteArry))
                    {
                        IsSaving = false;
                        this.Dispatcher.BeginInvoke(new Action(() => { if (onSetDeviceConfig != null) onSetDeviceConfig(false); }));
                        return;
                    }
                    // DNS enable is sent as "1" or "0", the same text the read side compares
                    // against.
                    CmdByteArry = System.Text.Encoding.ASCII.GetBytes(string.Format("*{0},022,{1},{2},{3}#", new object[] { Password, config.IsEnableDns ? "1" : "0", config.DNS1, config.DNS2 }));
                    if (!this.TM_WriteDeviceData(eUsbCmd.CMD_SetParam, 0x10000000, CmdByteArry))
                    {
                        IsSaving = false;
                        this.Dispatcher.BeginInvoke(new Action(() => { if (onSetDeviceConfig != null) onSetDeviceConfig(false); }));
                        return;
                    }
                    CmdByteArry = System.Text.Encoding.ASCII.GetBytes(string.Format("*{0},036,{1}#", new object[] { Password, config.BuzzeringTime }));
                    if (!this.TM_WriteDeviceData(eUsbCmd.CMD_SetParam, 0x10000000, CmdByteArry))
                    {
                        IsSaving = false;
                        this.Dispatcher.BeginInvoke(new Action(() => { if (onSetDeviceConfig != null) onSetDeviceConfig(false); }));
                        return;
                    }
                    if (_Device.DType == Model.DeviceType.WF502 || _Device.DType == Model.DeviceType.WF502B || _Device.DType == Model.DeviceType.WF503L || _Device.DType == Model.DeviceType.WF503B|| _Device.DType == Model.DeviceType.WF503C)
                    {
                        CmdByteArry = System.Text.Encoding.ASCII.GetBytes(string.Format("*{0},070,{1}#", new object[] { Password, config.MultiplePackagesCount }));
                        if (!this.TM_WriteDeviceData(eUsbCmd.CMD_SetParam, 0x10000000, CmdByteArry))
                        {
                            IsSaving = false;
                            this.Dispatcher.BeginInvoke(new Action(() => { if (onSetDeviceConfig != null) onSetDeviceConfig(false); }));
                            return;
                        }
                    }
                    // Any nonzero offset forces IsOpenCalibration on in the caller's config
                    // object. When both offsets are zero the flag is sent as it already was.
                    if (config.TemperatureCalibration != 0 || config.HumidityCalibration != 0)
                    {
                        config.IsOpenCalibration = true;
                    }
                    // Non-negative values get an explicit "+" and negative ones keep their "-".
                    // For example, 1.5 gives "+1.5", -0.8 gives "-0.8" and 0 gives "+0". The text
                    // is formatted with the current culture.
                    string tstr = (config.TemperatureCalibration >= 0 ? "+" + config.TemperatureCalibration.ToString() : config.TemperatureCalibration.ToString());
                    string hstr = (config.HumidityCalibration >= 0 ? "+" + config.HumidityCalibration.ToString() : config.HumidityCalibration.ToString());
                    string calristr = string.Format("*{0},050,{1},{2},{3}#", new object[] { Password, config.IsOpenCalibration ? 1 : 0, tstr, hstr });
                    CmdByteArry = System.Text.Encoding.ASCII.GetBytes(calristr);
                    if (!this.TM_WriteDeviceData(eUsbCmd.CMD_SetParam, 0x10000000, CmdByteArry))
                    {
                        IsSaving = false;
                        this.Dispatcher.BeginInvoke(new Action(() => { if (onSetDeviceConfig != null) onSetDeviceConfig(false); }));
                        return;
                    }
                    #endregion

                    // After the last write the device is read back through GetDeviceConfig. The
                    // save is reported as successful when that callback receives a config, and as
                    // failed for null or when the read could not be started.
                    if (!this.GetDeviceConfig(new Action<Model.DeviceConfig>(newconfig =>
                    {
                        bool isSucceed = newconfig != null;
                        IsSaving = false;
                        this.Dispatcher.BeginInvoke(new Action(() => { if (onSetDeviceConfig != null) onSetDeviceConfig(isSucceed); }));
                    })))
                    {
                        IsSaving = false;
                        this.Dispatcher.BeginInvoke(new Action(() => { if (onSetDeviceConfig != null) onSetDeviceConfig(false); }));
                    }
                }
                catch (Exception ex)
                {
                    // Missing list entries, a short Extend, a null IP and transfer exceptions all
                    // end here: the error is logged and false is reported on the UI thread.
                    LogHelper.WriteLog(LogFile.Error, this.GetType().ToString() + " SetDeviceConfig_WF501 => " + ex.Message);

                    IsSaving = false;
                    this.Dispatcher.BeginInvoke(new Action(() => { if (onSetDeviceConfig != null) onSetDeviceConfig(false); }));
                }
            }).Start();
            // True means only that the save task was started; success or failure comes through
            // onSetDeviceConfig.
            return true;
        }
    }
}
