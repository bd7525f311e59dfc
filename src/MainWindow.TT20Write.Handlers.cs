/*
 * Writes a full configuration to a tracker and drives the window's controls. The save path builds
 * ASCII commands of the form "*<Password>,<code>,<fields>#" and writes them one at a time on a
 * background task. It stops at the first failed write, then reads the configuration back and
 * reports the result through a callback posted to the UI dispatcher. The event handlers switch
 * fields on and off, fill the reporting-interval list and convert the temperature boxes between
 * units. The read button chains a device-info read into a config read. The handlers share
 * IsSaving, IsReading, IsReadCompleted, IsFactory, Password and _Device.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Threading;
using TZONE.USBLibrary;
using UsbConfig.Model;

namespace UsbConfig
{
    /// <summary>MainWindow.xaml 的交互逻辑</summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Returns false at once if IsSaving is already set; otherwise it starts the write sequence
        /// on a task and returns true before any command is sent. The real outcome arrives later
        /// through onSetDeviceConfig, which always runs through Dispatcher.BeginInvoke. It gets
        /// true only when every command was written and the read-back call was accepted, and false
        /// on the first failed step or any exception. The config object is changed along the way:
        /// calibration switches are forced on when an offset is nonzero.
        /// </summary>
        public bool SetDeviceConfig_TT20(UsbConfig.Model.DeviceConfig config, Action<bool> onSetDeviceConfig)
        {
            // A second save while one is flagged is refused with false, and its callback is never
            // invoked.
            if (IsSaving)
                return false;

            IsSaving = true;

            // Everything inside runs on a thread-pool thread. Each "return" below leaves this
            // lambda, not SetDeviceConfig_TT20, which has already returned true by then.
            var task = new Task(() =>
            {
                // string.Format and ToString below use the worker thread's current culture, so
                // this runs first, before any command string is built.
                SetCultureLanguage();

                try
                {
                    byte[] cmdBytes = null;

                    {
                        string str;

                        // In factory mode the device ID (command 002) is written before any other
                        // setting. Outside factory mode the ID is never sent.
                        if (IsFactory)
                        {
                            //Device ID
                            str = string.Format("*{0},002,{1}#", this.Password, config.ID);
                            cmdBytes = Encoding.ASCII.GetBytes(str);
                            // Every command in this method goes through the same call with the
                            // same two leading arguments; only the ASCII payload changes. A false
                            // result means the write did not succeed.
                            if (!this.TM_WriteDeviceData(0xFF & 0xCE, 0x30000000, cmdBytes))
                            {
                                // This failure block is repeated after every command: clear
                                // IsSaving, post false to the callback on the UI thread, then
                                // leave the task. Later commands are not sent, so the device may
                                // be left with only the earlier settings applied.
                                IsSaving = false;

                                // BeginInvoke posts the callback asynchronously, so the caller's
                                // UI code runs on the dispatcher thread rather than on this
                                // worker.
                                this.Dispatcher.BeginInvoke((Action)(() =>
                                {
                                    if (onSetDeviceConfig != null)
                                        onSetDeviceConfig.Invoke(false);
                                }));
                                return;
                            }
                        }

                        // Temperature limits and alarm interval (003) are sent only to TT20,
                        // TT20SI and TT20SE. Other types skip straight to the working mode. The
                        // two fields after the lower limit are always sent empty, for example
                        // "*pw,003,8,2,,,5#".
                        if (_Device.DType == DeviceType.TT20 || _Device.DType == DeviceType.TT20SI || _Device.DType == DeviceType.TT20SE)
                        {
                            //执行温度设置
                            //*<Password>,003,<temperatureUp>,<temperatureDown>,<**>,<****>,<AlarmInterval>#
                            //Password：设置接口密码，汉字数字字母组合，最大6字长度。
                            //temperatureUp：温度报警上限-50～70℃，不需报警设置为空
                            //temperatureDown：温度报警下限-50～70℃，不需要报警设置为空
                            //AlarmInterval：报警间隔时间1～30 min
                            str = string.Format("*{0},003,{1},{2},{3},{4},{5}#", this.Password, config.TemperatureAlarmList0[0].H, config.TemperatureAlarmList0[0].L, "", "", config.AlarmInterval);
                            cmdBytes = Encoding.ASCII.GetBytes(str);
                            //等待接收
                            if (!this.TM_WriteDeviceData(0xFF & 0xCE, 0x30000000, cmdBytes))
                            //设备响应
                            //ID:<ID# >,<*,003,OK,<alarmInterval>#>
                            {
                                IsSaving = false;

                                this.Dispatcher.BeginInvoke((Action)(() =>
                                {
                                    if (onSetDeviceConfig != null)
                                        onSetDeviceConfig.Invoke(false);
                                }));
                                return;
                            }
                        }

                        //执行工作模式设置
                        //*<Password>,005,<workingMode>#
                        //Password：设置接口密码，汉字数字字母组合，最大6字长度。
                        //workingMode: 0关闭；1飞行模式；2航运模式
                        str = string.Format("*{0},005,{1}#", this.Password, config.WorkingMode);
                        // WorkingMode is formatted as is, so it must already hold the numeric mode
                        // the device expects.
                        cmdBytes = Encoding.ASCII.GetBytes(str);
                        //等待接收
                        if (!this.TM_WriteDeviceData(0xFF & 0xCE, 0x30000000, cmdBytes))
                        //设备响应
                        //ID:<ID# >,<*,005,OK,<workingMode>#>
                        {
                            IsSaving = false;

                            this.Dispatcher.BeginInvoke((Action)(() =>
                            {
                                if (onSetDeviceConfig != null)
                                    onSetDeviceConfig.Invoke(false);
                            }));
                            return;
                        }

                        //执行工作模式设置成功
                        //设置当前时间
                        //*<Password>,006,<yy/MM/dd/h/m/s>#
                        //Password：设置接口密码，汉字数字字母组合，最大6字长度
                        DateTime dt = DateTime.UtcNow;
                        // The clock is set from UTC, not local time, as six two-digit fields. A
                        // UTC time of 14:05:09 ends the string with ",14,05,09#"; "yy" drops the
                        // century and "HH" is 24-hour.
                        str = string.Format("*{0},006,{1},{2},{3},{4},{5},{6}#", this.Password, dt.ToString("yy"), dt.ToString("MM"), dt.ToString("dd"), dt.ToString("HH"), dt.ToString("mm"), dt.ToString("ss"));
                        cmdBytes = Encoding.ASCII.GetBytes(str);
                        //等待接收
                        if (!this.TM_WriteDeviceData(0xFF & 0xCE, 0x30000000, cmdBytes))
                        //设备响应
                        //ID:<ID# >,<*,006,OK>#>
                        {
                            IsSaving = false;

                            this.Dispatcher.BeginInvoke((Action)(() =>
                            {
                                if (onSetDeviceConfig != null)
                                    onSetDeviceConfig.Invoke(false);
                            }));
                            return;
                        }

                        //设置当前时间成功
                        //执行附加功能开关
                        //*<Password>,008,<functionSwitch><temperatureUnit><Extend>#
                        //Password：设置接口密码，汉字数字字母组合，最大6字长度。
                        //functionSwitch：附加功能开关，6位字符表示，各位顺序为有无应答功能（短信反馈信息），是否启动开关后关机功能，SOS，根据温度执行亮灯灭灯，功能预留字节，所有设置为0或1
                        //如:  300000预留字节，不打开SOS功能，按键关机功能关闭，有应答功能
                        //200000不打开SOS功能，按键关机功能关闭，无应答功能

                        //有无应答功能 0：无应答； 1：有应答；
                        //如果是 TT06 TT07 TT08 处理应答时，该值为 2 才返回 OK 信息
                        str = (config.Extend.Substring(0, 1)) + (config.IsOpenACK ? "1" : "0") + (config.IsOpenButtonShutdown ? "1" : "0") + (config.Extend.Substring(3, 1)) + (config.TemperatureUnit == 1 ? "1" : "0") + (config.Extend.Substring(5, 2));
                        str = string.Format("*{0},008,{1}#", this.Password, str);
                        cmdBytes = Encoding.ASCII.GetBytes(str);
                        //等待接收
                        if (!this.TM_WriteDeviceData(0xFF & 0xCE, 0x30000000, cmdBytes))
                        //设备响应
                        //ID:<ID# >,<*,008,OK>#>
                        {
                            IsSaving = false;

                            this.Dispatcher.BeginInvoke((Action)(() =>
                            {
                                if (onSetDeviceConfig != null)
                                    onSetDeviceConfig.Invoke(false);
                            }));
                            return;
                        }

                        //执行附加功能开关成功
                        //无线连接配置APN参数：APN类型，认证类型，APN接入点
                        //*<Password>,012,<APNType>,<APNAuthType>,<APNAccessPoint>#
                        str = string.Format("*{0},012,{1},{2},{3}#", this.Password, config.APNType, config.APNAuthType, config.APN);
                        // The APN type, authentication type and access point are sent in that
                        // order. Empty values still produce empty fields between the commas.
                        cmdBytes = Encoding.ASCII.GetBytes(str);

                        //等待接收
                        if (!this.TM_WriteDeviceData(0xFF & 0xCE, 0x30000000, cmdBytes))
                        //设备响应
                        //ID:<ID#>,12,OK,<APNType>,<APNAccessPoint>#
                        {
                            IsSaving = false;

                            this.Dispatcher.BeginInvoke((Action)(() =>
                            {
                                if (onSetDeviceConfig != null)
                                    onSetDeviceConfig.Invoke(false);
                            }));
                            return;
                        }

                        //设置接入点用户名和密码
                        //*<Password>,013,<ApnUserName>,<ApnPassword>#
                        str = string.Format("*{0},013,{1},{2}#", this.Password, config.APNName, config.APNPassword);
                        // The APN user name and password go in their own command, 013, right after
                        // 012.
                        cmdBytes = Encoding.ASCII.GetBytes(str);

                        //等待接收
                        if (!this.TM_WriteDeviceData(0xFF & 0xCE, 0x30000000, cmdBytes))
                        //设备响应
                        //ID:<ID#>,013,OK,<ApnUserName>,ApnPassword>#
                        {
                            IsSaving = false;

                            this.Dispatcher.BeginInvoke((Action)(() =>
                            {
                                if (onSetDeviceConfig != null)
                                    onSetDeviceConfig.Invoke(false);
                            }));
                            return;
                        }

                        //配置 DNS
                        //*<Password>,014,<DNSswitch>,<DNS1>,<DNS2>
                        //Password：设置接口密码，汉字数字字母组合，最大6字长度。
                        //DNSswitch：1 是使用自定义 DNS，0 是使用网络提供商 DNS
                        //DNS1：首选 DNS
                        //DNS2：备选 DNS
                        str = string.Format("*{0},014,{1},{2},{3}#", this.Password, config.IsEnableDns ? 1 : 0, config.DNS1, config.DNS2);
                        // The DNS switch is 1 when IsEnableDns is set and 0 otherwise. DNS1 and
                        // DNS2 are sent either way, even when the switch is 0.
                        cmdBytes = Encoding.ASCII.GetBytes(str);
                        //等待接收
                        if (!this.TM_WriteDeviceData(0xFF & 0xCE, 0x30000000, cmdBytes))
                        //设备响应
                        //ID:<ID# >,<*,014,OK>#>
                        {
                            IsSaving = false;

                            this.Dispatcher.BeginInvoke((Action)(() =>
                            {
                                if (onSetDeviceConfig != null)
                                    onSetDeviceConfig.Invoke(false);
                            }));
                            return;
                        }

                        // The server command depends on text in config.Hardware. HTTP is tested
                        // first, so a value containing both "HTTP" and "MQTT" takes the HTTP
                        // branch. Anything else falls through to TCP. A null Hardware throws and
                        // ends in the catch.
                        if (config.Hardware.ToUpper().Contains("HTTP"))
                        {
                            //配置 HTTP 服务器
                            //*<Password>,015,<UseIP>,<ServerAddress>,<ServerPort>#
                            //Password：设置接口密码，汉字数字字母组合，最大6字长度。
                            //ServerAddress：http，https开头
                            //ServerPort：服务器端口
                            str = string.Format("*{0},015,{1},{2},{3}#", this.Password, !Regex.IsMatch(config.HttpUrl, @"^((2[0-4]\d|25[0-5]|[01]?\d\d?)\.){3}(2[0-4]\d|25[0-5]|[01]?\d\d?)$") ? 1 : 0, config.HttpUrl, config.Port);
                            cmdBytes = Encoding.ASCII.GetBytes(str);
                            //等待接收
                            if (!this.TM_WriteDeviceData(0xFF & 0xCE, 0x30000000, cmdBytes))
                            //设备响应
                            //ID:<ID# >,<*,015,OK>#>
                            {
                                IsSaving = false;

                                this.Dispatcher.BeginInvoke((Action)(() =>
                                {
                                    if (onSetDeviceConfig != null)
                                        onSetDeviceConfig.Invoke(false);
                                }));
                                return;
                            }
                        }
                        else if (config.Hardware.ToUpper().Contains("MQTT"))
                        {
                            //配置 MQTT 服务器
                            //*<Password>,015,<UseIP>,<ServerAddress>,<ServerPort>,<username>,<password>#
                            str = string.Format("*{0},015,{1},{2},{3},{4},{5}#", this.Password, !Regex.IsMatch(config.IP, @"^((2[0-4]\d|25[0-5]|[01]?\d\d?)\.){3}(2[0-4]\d|25[0-5]|[01]?\d\d?)$") ? 1 : 0, config.IP, config.Port, config.MqttUserName, config.MqttPassword);
                            // The MQTT form of 015 uses the same UseIP rule and sends config.IP as
                            // the address, followed by the port, then the MQTT user name and
                            // password.
                            cmdBytes = Encoding.ASCII.GetBytes(str);
                            //等待接收
                            if (!this.TM_WriteDeviceData(0xFF & 0xCE, 0x30000000, cmdBytes))
                            //设备响应
                            //ID:<ID# >,<*,015,OK>#>
                            {
                                IsSaving = false;

                                this.Dispatcher.BeginInvoke((Action)(() =>
                                {
                                    if (onSetDeviceConfig != null)
                                        onSetDeviceConfig.Invoke(false);
                                }));
                                return;
                            }

                            //配置 MQTT 主题
                            //*<Password>,016,<PublishTopic>,<SubscribeTopic>#
                            str = string.Format("*{0},016,{1},{2}#", this.Password, config.MqttPublishTopic, config.MqttSubscribeTopic);
                            // Topics (016) are sent only in the MQTT branch, after its server
                            // command succeeded.
                            cmdBytes = Encoding.ASCII.GetBytes(str);
                            //等待接收
                            if (!this.TM_WriteDeviceData(0xFF & 0xCE, 0x30000000, cmdBytes))
                            //设备响应
                            //ID:<ID# >,<*,016,OK>#>
                            {
                                IsSaving = false;

                                this.Dispatcher.BeginInvoke((Action)(() =>
                                {
                                    if (onSetDeviceConfig != null)
                                        onSetDeviceConfig.Invoke(false);
                                }));
                                return;
                            }
                        }
                        else
                        {
                            //配置 TCP 服务器
                            //*<Password>,015,<UseIP>,<ServerAddress>,<ServerPort>#
                            //Password：设置接口密码，汉字数字字母组合，最大6字长度。
                            //ServerAddress：IP或域名
                            //ServerPort：服务器端口
                            str = string.Format("*{0},015,{1},{2},{3}#", this.Password, !Regex.IsMatch(config.IP, @"^((2[0-4]\d|25[0-5]|[01]?\d\d?)\.){3}(2[0-4]\d|25[0-5]|[01]?\d\d?)$") ? 1 : 0, config.IP, config.Port);
                            // TCP is the fallback whenever Hardware names neither HTTP nor MQTT.
                            // The address is config.IP, with the same UseIP rule.
                            cmdBytes = Encoding.ASCII.GetBytes(str);
                            //等待接收
                            if (!this.TM_WriteDeviceData(0xFF & 0xCE, 0x30000000, cmdBytes))
                            //设备响应
                            //ID:<ID# >,<*,015,OK>#>
                            {
                                IsSaving = false;

                                this.Dispatcher.BeginInvoke((Action)(() =>
                                {
                                    if (onSetDeviceConfig != null)
                                        onSetDeviceConfig.Invoke(false);
                                }));
                                return;
                            }
                        }

                        //配置上报时间间隔
                        //*<Password>,018,<Interval>#
                        //Password：设置接口密码，汉字数字字母组合，最大6字长度。
                        //Interval：温度数据上报间隔：1：1分钟；2：2分钟；3：3分钟；4：5分钟；5：10分钟；6：15分钟；7：30分钟；8：60分钟；
                        str = string.Format("*{0},018,{1}#", this.Password, config.Interval);
                        // Interval is passed through unchanged. No minutes-to-code mapping happens
                        // here, so the value must already be one of the codes listed above.
                        cmdBytes = Encoding.ASCII.GetBytes(str);

                        //等待接收
                        if (!this.TM_WriteDeviceData(0xFF & 0xCE, 0x30000000, cmdBytes))
                        //设备响应
                        //ID: <*,018,OK,<Interval>,<StartTime>#
                        {
                            IsSaving = false;

                            this.Dispatcher.BeginInvoke((Action)(() =>
                            {
                                if (onSetDeviceConfig != null)
                                    onSetDeviceConfig.Invoke(false);
                            }));
                            return;
                        }

                        //选择数据传输协议
                        //*<Password>,019,<ProtocolType>#
                        str = string.Format("*{0},019,{1}#", this.Password, config.ProtocolType);
                        // ProtocolType is sent after the server settings and the interval. It is
                        // written as its own command, 019, independent of the Hardware branch
                        // chosen above.
                        cmdBytes = Encoding.ASCII.GetBytes(str);
                        //等待接收
                        if (!this.TM_WriteDeviceData(0xFF & 0xCE, 0x30000000, cmdBytes))
                        //设备响应
                        //ID:<ID# >,<*,019,OK>#>
                        {
                            IsSaving = false;

                            this.Dispatcher.BeginInvoke((Action)(() =>
                            {
                                if (onSetDeviceConfig != null)
                                    onSetDeviceConfig.Invoke(false);
                            }));
                            return;
                        }

                        //设置开路报警
                        //*<Password>,022,<LightAlarm>,<LightDuration>#
                        //Password：设置接口密码，汉字数字字母组合，最大6字长度。
                        //LightAlarm：设置光报警开关，1开，2关
                        //LightDuration：设置开路报警间隔时长，变化范围：0--30 min
                        str = string.Format("*{0},022,{1},{2}#", this.Password, config.LightAlarmList[0].H, config.LightAlarmList[0].L);
                        // Only the first LightAlarmList entry is used: H fills the on/off field
                        // and L fills the duration. An empty list throws and the catch reports
                        // failure.
                        cmdBytes = Encoding.ASCII.GetBytes(str);
                        //等待接收
                        if (!this.TM_WriteDeviceData(0xFF & 0xCE, 0x30000000, cmdBytes))
                        //设备响应
                        //ID:<ID# >,<*,022,OK>#>
                        {
                            IsSaving = false;

                            this.Dispatcher.BeginInvoke((Action)(() =>
                            {
                                if (onSetDeviceConfig != null)
                                    onSetDeviceConfig.Invoke(false);
                            }));
                            return;
                        }

                        //设置开路报警成功
                        //设置震动报警
                        //*<Password>,023,<VibrationDuration>#
                        //Password：设置接口密码，汉字数字字母组合，最大6字长度。
                        //VibrationDuration：设置震动报警间隔时长，待机模式[变化范围：0--30 min]，
                        //工作模式[变化范围：0--60 秒]
                        str = string.Format("*{0},023,{1}#", this.Password, config.VibrationAlarmlist[0].H);
                        // Only H of the first VibrationAlarmlist entry is sent. Its L is not used
                        // by this command.
                        cmdBytes = Encoding.ASCII.GetBytes(str);
                        //等待接收
                        if (!this.TM_WriteDeviceData(0xFF & 0xCE, 0x30000000, cmdBytes))
                        //设备响应
                        //ID:<ID# >,<*,023,OK>#>
                        {
                            IsSaving = false;

                            this.Dispatcher.BeginInvoke((Action)(() =>
                            {
                                if (onSetDeviceConfig != null)
                                    onSetDeviceConfig.Invoke(false);
                            }));
                            return;
                        }

                        //设置震动报警成功
                        //执行温度校准
                        //*<Password>,050,<Switch>,<temperatureCalibration>#
                        //Password：设置接口密码，汉字数字字母组合，最大6字长度。
                        //Switch：1 是开启，0 是关闭
                        //temperatureCalibration：校准参数值 [-5----5]℃

                        if (config.TemperatureCalibration != 0)
                            config.IsOpenCalibration = true;
                        // A sign is always prefixed for non-negative offsets, so 1.5 becomes
                        // "+1.5", 0 becomes "+0" and -2 stays "-2". The text follows the worker
                        // thread's culture. Just before this, any nonzero offset turns
                        // IsOpenCalibration on in the caller's config, while a zero offset leaves
                        // the existing switch as it was.
                        var value1 = config.TemperatureCalibration >= 0 ? ("+" + config.TemperatureCalibration.ToString()) : config.TemperatureCalibration.ToString();

                        // The command ends with an empty fourth field, for example
                        // "*pw,050,1,+1.5,#".
                        str = string.Format("*{0},050,{1},{2},{3}#", this.Password, config.IsOpenCalibration ? 1 : 0, value1, "");
                        cmdBytes = Encoding.ASCII.GetBytes(str);
                        //等待接收
                        if (!this.TM_WriteDeviceData(0xFF & 0xCE, 0x30000000, cmdBytes))
                        //设备响应
                        //ID:<ID# >,<*,050,OK>#>
                        {
                            IsSaving = false;

                            this.Dispatcher.BeginInvoke((Action)(() =>
                            {
                                if (onSetDeviceConfig != null)
                                    onSetDeviceConfig.Invoke(false);
                            }));
                            return;
                        }

                        //执行温度校准成功
                        //执行温度校准1
                        if (_Device.DType == DeviceType.TT20SE)
                        {
                            // Only TT20SE gets a second calibration (052) and second alarm limits
                            // (054). The same nonzero-forces-on rule applies to
                            // IsOpenCalibration1.
                            if (config.TemperatureCalibration1 != 0)
                                config.IsOpenCalibration1 = true;

                            var value2 = config.TemperatureCalibration1 >= 0 ? ("+" + config.TemperatureCalibration1.ToString()) : config.TemperatureCalibration1.ToString();
                            // Unlike 050, this command has no trailing empty field:
                            // "*pw,052,1,-0.5#".
                            str = string.Format("*{0},052,{1},{2}#", this.Password, config.IsOpenCalibration1 ? 1 : 0, value2);
                            cmdBytes = Encoding.ASCII.GetBytes(str);
                            //等待接收
                            if (!this.TM_WriteDeviceData(0xFF & 0xCE, 0x30000000, cmdBytes))
                            //设备响应
                            //ID:<ID# >,<*,052,OK>#>
                            {
                                IsSaving = false;

                                this.Dispatcher.BeginInvoke((Action)(() =>
                                {
                                    if (onSetDeviceConfig != null)
                                        onSetDeviceConfig.Invoke(false);
                                }));
                                return;
                            }

                            //设置报警
                            //*<Password>,054,<temperatureUp1>,<temperatureDown1>,<alarmInterval1>#
                            str = string.Format("*{0},054,{1},{2},{3}#", this.Password, config.TemperatureAlarmList1[0].H, config.TemperatureAlarmList1[0].L, config.AlarmInterval1);
                            // The second probe's limits come from the first TemperatureAlarmList1
                            // entry, paired with AlarmInterval1.
                            cmdBytes = Encoding.ASCII.GetBytes(str);
                            //等待接收
                            if (!this.TM_WriteDeviceData(0xFF & 0xCE, 0x30000000, cmdBytes))
                            //设备响应
                            //ID:<ID# >,<*,054,OK>#>
                            {
                                IsSaving = false;

                                this.Dispatcher.BeginInvoke((Action)(() =>
                                {
                                    if (onSetDeviceConfig != null)
                                        onSetDeviceConfig.Invoke(false);
                                }));
                                return;
                            }
                        }

                        //设置当前航班
                        //*<Password>,060,<flightSwitch>,<inFlight>,<outFlight>#
                        //flightSwitch：0关闭；1开启航班号
                        str = string.Format("*{0},060,{1},{2},{3}#", this.Password, config.IsEnableFlight ? 1 : 0, config.InFlight, config.OutFlight);
                        // Flight numbers are sent even when the flight switch is 0, so whatever
                        // text they hold is still written.
                        cmdBytes = Encoding.ASCII.GetBytes(str);
                        //等待接收
                        if (!this.TM_WriteDeviceData(0xFF & 0xCE, 0x30000000, cmdBytes))
                        //设备响应
                        //ID:<ID# >,<*,060,OK>#>
                        {
                            IsSaving = false;

                            this.Dispatcher.BeginInvoke((Action)(() =>
                            {
                                if (onSetDeviceConfig != null)
                                    onSetDeviceConfig.Invoke(false);
                            }));
                            return;
                        }

                        //设置航班号成功
                        //执行多包发送
                        //*<Password>,070,<multiplepackagescount>#
                        str = string.Format("*{0},070,{1}#", this.Password, config.MultiplePackagesCount);
                        // MultiplePackagesCount is written as is. This and the GPS time are the
                        // last settings before the read-back.
                        cmdBytes = Encoding.ASCII.GetBytes(str);
                        //等待接收
                        if (!this.TM_WriteDeviceData(0xFF & 0xCE, 0x30000000, cmdBytes))
                        //设备响应
                        //ID:<ID# >,<*,070,OK>#>
                        {
                            IsSaving = false;

                            this.Dispatcher.BeginInvoke((Action)(() =>
                            {
                                if (onSetDeviceConfig != null)
                                    onSetDeviceConfig.Invoke(false);
                            }));
                            return;
                        }

                        //执行多包发送成功
                        //执行GPS定位时间
                        //*<Password>,201,<locationTime>#
                        str = string.Format("*{0},201,{1}#", this.Password, config.GpsOpenTime);
                        // GpsOpenTime is sent as is. When the GPS box is unchecked, the text field
                        // is reset to "0".
                        cmdBytes = Encoding.ASCII.GetBytes(str);
                        //等待接收
                        if (!this.TM_WriteDeviceData(0xFF & 0xCE, 0x30000000, cmdBytes))
                        //设备响应
                        //ID:<ID# >,<*,201,OK>#>
                        {
                            IsSaving = false;

                            this.Dispatcher.BeginInvoke((Action)(() =>
                            {
                                if (onSetDeviceConfig != null)
                                    onSetDeviceConfig.Invoke(false);
                            }));
                            return;
                        }

                        //执行GPS定位时间成功
                        if (GetDeviceConfig((newconfig) =>
                        {
                            // Success here means the read-back returned a config. newconfig is not
                            // compared with what was written.
                            bool isSucceed = newconfig != null;

                            // IsSaving is cleared only when the read-back answers, so the flag
                            // spans the whole write-and-read cycle.
                            IsSaving = false;

                            this.Dispatcher.BeginInvoke((Action)(() =>
                            {
                                if (onSetDeviceConfig != null)
                                    onSetDeviceConfig.Invoke(isSucceed);

                            }));
                        }) == false)
                        {
                            // GetDeviceConfig returned false, meaning the read-back was not
                            // started, so its callback will never fire and failure is reported
                            // here instead.
                            IsSaving = false;

                            this.Dispatcher.BeginInvoke((Action)(() =>
                            {
                                if (onSetDeviceConfig != null)
                                    onSetDeviceConfig.Invoke(false);
                            }));
                            return;
                        }

                    }
                }
                catch (Exception ex)
                {
                    // Any exception is logged with only its message and reported as false. This
                    // includes a short Extend, a null Hardware and empty alarm lists.
                    LogHelper.WriteLog(LogFile.Error, this.GetType().ToString() + " SetDeviceConfig_TT20 => " + ex.Message);
                    IsSaving = false;

                    this.Dispatcher.BeginInvoke((Action)(() =>
                    {
                        if (onSetDeviceConfig != null)
                            onSetDeviceConfig.Invoke(false);
                    }));
                    return;
                }
            });
            // Start queues the task on the thread pool. Everything after this line runs before any
            // command is written.
            task.Start();

            return true;
        }

        #region control event

        /// <summary>
        /// Both DNS boxes follow the checkbox. A null IsChecked counts as unchecked.
        /// </summary>
        private void ccbDNS_Click(object sender, RoutedEventArgs e)
        {
            if (ccbDNS.IsChecked.GetValueOrDefault())
            {
                txtDNS1.IsEnabled = true;
                txtDNS2.IsEnabled = true;
            }
            else
            {
                txtDNS1.IsEnabled = false;
                txtDNS2.IsEnabled = false;
            }
        }

        private void cbbWorkingMode_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The flight checkbox is disabled only when the selected value's text is exactly "Turn
            // off"; a null value while the item list is replaced leaves it enabled. The flight
            // number fields are not touched here.
            if (cbbWorkingMode.SelectedValue?.ToString() == "Turn off")
            {
                this.ccbFlight.IsEnabled = false;
            }
            else
            {
                this.ccbFlight.IsEnabled = true;
            }
        }

        private void cbbRecordingInterval_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The selected recording interval is read as minutes and used to rebuild the list of
            // allowed reporting intervals. A null value while the item list is replaced reads as
            // 0 and is skipped, as SetReportingInterval would divide by it.
            var selectRecoringInverval = Convert.ToInt32(cbbRecordingInterval.SelectedValue);
            if (selectRecoringInverval > 0)
                this.SetReportingInterval(selectRecoringInverval);
        }

        /// <summary>
        /// Keeps only the candidates 5, 10, 15, 30 and 60 that are whole multiples of v, then
        /// selects the first. v = 10 gives 10, 30, 60. v = 15 gives 15, 30, 60. v = 5 keeps all
        /// five. Nothing happens while the reporting-interval layout is not visible.
        /// </summary>
        private void SetReportingInterval(int v)
        {
            if (layoutReportingInterval.Visibility == Visibility.Visible)
            {
                var intervalList = new int[] { 5, 10, 15, 30, 60 };
                List<string> reportingIntervals = new List<string>();
                for (int i = 0; i < intervalList.Length; i++)
                {
                    int localvalue = intervalList[i];
                    if (localvalue % v == 0)
                    {
                        reportingIntervals.Add(localvalue.ToString());
                    }
                }

                cbbReportingInterval.ItemsSource = reportingIntervals;
                // Selecting index 0 always picks the smallest allowed multiple. Any earlier choice
                // is lost whenever the recording interval changes.
                cbbReportingInterval.SelectedIndex = 0;
            }
        }

        private void cbbDHCPIPType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Index 1 shows the static IP fields. Any other index, including -1 for no selection,
            // hides them.
            if (cbbDHCPIPType.SelectedIndex == 1)
                layoutStaticIP.Visibility = Visibility.Visible;
            else
                layoutStaticIP.Visibility = Visibility.Collapsed;
        }

        private void cbbProtocolType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Selection can change before a device has been read, so nothing happens until _Device
            // is set.
            if (_Device == null)
                return;
            // Only WF503L, WF503B and WF503C switch groups here. For other types, the server group
            // visibility is left as it was.
            if (_Device.DType == DeviceType.WF503L || _Device.DType == DeviceType.WF503B || _Device.DType == DeviceType.WF503C)
            {
                // Index 2 shows the HTTP group, and every other index shows TCP. This handler
                // never makes the MQTT group visible.
                if (cbbProtocolType.SelectedIndex == 2)
                {
                    this.gTcp.Visibility = Visibility.Collapsed;
                    this.gHttp.Visibility = Visibility.Visible;
                    this.gMqtt.Visibility = Visibility.Collapsed;
                }
                else
                {
                    this.gTcp.Visibility = Visibility.Visible;
                    this.gHttp.Visibility = Visibility.Collapsed;
                    this.gMqtt.Visibility = Visibility.Collapsed;
                }
            }
        }

        private void ccbFlight_Click(object sender, RoutedEventArgs e)
        {
            // Both flight layouts follow the checkbox. A null IsChecked counts as unchecked.
            if (ccbFlight.IsChecked.GetValueOrDefault())
            {
                layoutInflight.IsEnabled = true;
                layoutOutflight.IsEnabled = true;
            }
            else
            {
                layoutInflight.IsEnabled = false;
                layoutOutflight.IsEnabled = false;
            }
        }

        private void ccbGPSOpenTime_Checked(object sender, RoutedEventArgs e)
        {
            txtGPSOpenTime.IsEnabled = true;
        }

        private void ccbGPSOpenTime_Unchecked(object sender, RoutedEventArgs e)
        {
            txtGPSOpenTime.IsEnabled = false;
            // Resetting the text to "0" means a disabled GPS field always carries 0 rather than a
            // stale value.
            txtGPSOpenTime.Text = "0";
        }

        private void rbtnTemperatureUnit0_Checked(object sender, RoutedEventArgs e)
        {
            // IsReadCompleted is set only after the first read has shown a config. Radio buttons
            // set while that config is displayed therefore do not convert numbers that are already
            // in the device's unit.
            if (IsReadCompleted == false)
                return;

            // Each group of boxes sits in its own try, so a blank or non-numeric box skips only
            // its own group. Both values are parsed before either box is written, so a bad low
            // value leaves the high value unconverted too.
            try
            {
                var H = Convert.ToDouble(txtHT.Text);
                var L = Convert.ToDouble(txtLT.Text);

                // Fahrenheit to Celsius, rounded to one decimal: 98.6 gives (98.6 - 32) / 1.8 =
                // 37, and 77 gives 25.
                txtHT.Text = Convert.ToDouble(Math.Round((H - 32) / 1.8, 1)).ToString();
                labHT.Content = "℃";

                txtLT.Text = Convert.ToDouble(Math.Round((L - 32) / 1.8, 1)).ToString();
                labLT.Content = "℃";
            }
            catch (Exception ex) { }

            try
            {
                var H1 = Convert.ToDouble(txtHT1.Text);
                var L1 = Convert.ToDouble(txtLT1.Text);

                txtHT1.Text = Convert.ToDouble(Math.Round((H1 - 32) / 1.8, 1)).ToString();
                labHT1.Content = "℃";

                txtLT1.Text = Convert.ToDouble(Math.Round((L1 - 32) / 1.8, 1)).ToString();
                labLT1.Content = "℃";
            }
            catch (Exception ex) { }

            try
            {
                var C = Convert.ToDouble(txtTempCalibration.Text);

                // The calibration offset goes through the same absolute-temperature formula as the
                // limits, so 41 becomes 5 and 23 becomes -5.
                txtTempCalibration.Text = Convert.ToDouble(Math.Round((C - 32) / 1.8, 1)).ToString();
                // The label restores the Celsius range of -5 to 5 that the device comment gives
                // for calibration.
                labTempCalibration.Content = "℃      [-5 ~ 5]℃";
            }
            catch (Exception ex) { }

            try
            {
                var C1 = Convert.ToDouble(txtTempCalibration1.Text);

                txtTempCalibration1.Text = Convert.ToDouble(Math.Round((C1 - 32) / 1.8, 1)).ToString();
                labTempCalibration1.Content = "℃      [-5 ~ 5]℃";
            }
            catch (Exception ex) { }

        }

        private void rbtnTemperatureUnit1_Checked(object sender, RoutedEventArgs e)
        {
            // The same guard as the Celsius handler. Before the first completed read, a unit
            // change converts nothing.
            if (IsReadCompleted == false)
                return;

            try
            {
                var H = Convert.ToDouble(txtHT.Text);
                var L = Convert.ToDouble(txtLT.Text);

                // Celsius to Fahrenheit, rounded to one decimal: 25 gives 25 * 1.8 + 32 = 77, and
                // -20 gives -4.
                txtHT.Text = Convert.ToDouble(Math.Round((H * 1.8) + 32, 1)).ToString();
                labHT.Content = "℉";

                txtLT.Text = Convert.ToDouble(Math.Round((L * 1.8) + 32, 1)).ToString();
                labLT.Content = "℉";
            }
            catch (Exception ex) { }

            try
            {
                var H1 = Convert.ToDouble(txtHT1.Text);
                var L1 = Convert.ToDouble(txtLT1.Text);

                txtHT1.Text = Convert.ToDouble(Math.Round((H1 * 1.8) + 32, 1)).ToString();
                labHT1.Content = "℉";

                txtLT1.Text = Convert.ToDouble(Math.Round((L1 * 1.8) + 32, 1)).ToString();
                labLT1.Content = "℉";
            }
            catch (Exception ex) { }

            try
            {
                var C = Convert.ToDouble(txtTempCalibration.Text);

                // The offset uses the same absolute-temperature formula as the limits. An offset
                // of 0 becomes 32, and 5 becomes 41.
                txtTempCalibration.Text = Convert.ToDouble(Math.Round((C * 1.8) + 32, 1)).ToString();
                // The range shown is the -5 to 5 Celsius bound passed through the same formula: -5
                // * 1.8 + 32 = 23 and 5 * 1.8 + 32 = 41.
                labTempCalibration.Content = "℉      [23 ~ 41]℉";
            }
            catch (Exception ex) { }

            try
            {
                var C1 = Convert.ToDouble(txtTempCalibration1.Text);

                txtTempCalibration1.Text = Convert.ToDouble(Math.Round((C1 * 1.8) + 32, 1)).ToString();
                labTempCalibration1.Content = "℉      [23 ~ 41]℉";
            }
            catch (Exception ex) { }
        }

        #region read config

        private void btnRead_Click(object sender, RoutedEventArgs e)
        {
            // A read is ignored while another read or a save is flagged. The buttons are disabled
            // below, so a second click cannot start an overlapping cycle.
            if (IsReading)
                return;

            if (IsSaving)
                return;

            // Both buttons stay disabled, and the loading overlay stays visible, until one of the
            // three exits below re-enables them: no device, a call that was not started, or the
            // config callback.
            btnRead.IsEnabled = false;
            btnSave.IsEnabled = false;
            _loading.Visibility = Visibility.Visible;

            // Device info is read first, and only its callback starts the config read. _Device and
            // the controls must match the device before ShowConfig fills them.
            var isOK = GetDeviceInfo((device) =>
            {
                // A null device or one of type Unknown re-enables the buttons, shows a warning and
                // skips the config read entirely.
                if (device == null || device.DType == DeviceType.Unknown)
                {
                    btnRead.IsEnabled = true;
                    btnSave.IsEnabled = true;
                    _loading.Visibility = Visibility.Hidden;
                    MessageBox.Show(Properties.Resources.l_085, Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.OK, MessageBoxOptions.ServiceNotification);
                    return;
                }

                // _Device is kept for later handlers and saves. For example,
                // cbbProtocolType_SelectionChanged does nothing until it is set.
                _Device = device;

                // Controls are rearranged for the device type and firmware only while the config
                // panel is enabled.
                if (gDeviceConfig.IsEnabled)
                    SetControls(device.DType, device.FirmwareVersion);

                // In factory mode, ID, CCID and IMEI are passed to SaveLog for the TT18, TT19 and
                // TT20 families only.
                if (IsFactory)
                {
                    if
                    (
                       device.DType == DeviceType.TT19 || device.DType == DeviceType.TT19SI || device.DType == DeviceType.TT19EX || device.DType == DeviceType.TT19SE
                        || device.DType == DeviceType.TT18 || device.DType == DeviceType.TT18_2G_S || device.DType == DeviceType.TT18_4G_T
                        || device.DType == DeviceType.TT20 || device.DType == DeviceType.TT20SI || device.DType == DeviceType.TT20SE
                    )
                    {
                        SaveLog(device.ID, device.CCID, device.IMEI);
                    }
                }

                // Reads the settings after the device is known. The callback restores the buttons
                // whether or not a config came back.
                var isOK1 = GetDeviceConfig((config) =>
                {
                    btnRead.IsEnabled = true;
                    btnSave.IsEnabled = true;
                    _loading.Visibility = Visibility.Hidden;

                    if (config == null)
                    {
                        // The library's last error message, if any, is appended to the warning. A
                        // null message adds nothing.
                        var err = USBManager.GetInstance().LatestErrMsg;
                        MessageBox.Show(Properties.Resources.l_086 + (err != null ? err : ""), Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.OK, MessageBoxOptions.ServiceNotification);
                    }
                    else
                    {
                        ShowConfig(config, false);
                    }

                    // Set even when the read failed, so unit radio buttons convert the boxes from
                    // the first read attempt on.
                    IsReadCompleted = true;
                });

                // False means the config read never started and its callback will not run, so the
                // buttons are restored here.
                if (isOK1 == false)
                {
                    btnRead.IsEnabled = true;
                    btnSave.IsEnabled = true;
                    _loading.Visibility = Visibility.Hidden;
                }
            });

            // The same recovery for the device-info call: if it was not started, its callback
            // never runs.
            if (isOK == false)
            {
                btnRead.IsEnabled = true;
                btnSave.IsEnabled = true;
                _loading.Visibility = Visibility.Hidden;
            }
        }

        #endregion

        #endregion

        }
}
