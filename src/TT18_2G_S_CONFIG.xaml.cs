/*
 * Reads and writes the TT18_2G_S device settings over USB, each on a worker task. The read path
 * sends one 0xec read per setting and parses the reply's ASCII text into fields with
 * GetCmdPackage. It fills a DeviceConfig and hands a clone to the caller's callback. The write
 * path sends one "*password,command,values#" text per setting through 0xce writes, then calls
 * GetDeviceConfig to read back before it reports. Both paths share the IsReading and IsSaving
 * flags with the rest of MainWindow, and they always deliver results through
 * Dispatcher.BeginInvoke, so callbacks run on the UI thread.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Text;
using System.Data;
using TZONE.USBLibrary;
using UsbConfig.Model;
using System.Threading.Tasks;

namespace UsbConfig
{
    /// <summary>
    /// MainWindow.xaml 的互動邏輯
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// 讀取配置 TT18_2G_S
        /// </summary>
        /// <param name="onGetDeviceConfig"></param>
        /// <returns></returns>
        public bool GetDeviceConfig_TT18_2G_S(Action<DeviceConfig> onGetDeviceConfig)
        {
            // A read already under way makes this call return false without starting a task or
            // calling the callback.
            if (IsReading == true)
            {
                return false;
            }
            // IsReading is cleared again on every exit path inside the task, both success and each
            // failure branch, before the callback is queued.
            IsReading = true;

            // The task is created unstarted and runs only at T.Start() below. Every "return"
            // inside this lambda leaves only the task body, not GetDeviceConfig_TT18_2G_S.
            Task T = new Task(() =>
            {
                //第三方,带委托的回调函数,最好指定本地语言线程
                SetCultureLanguage();

                // Any exception not caught by a per-field handler lands in the outer catch, which
                // logs it and reports null.
                try
                {
                    // The config starts from the current device. A field whose reply is missing,
                    // has the wrong field count or fails to convert keeps whatever value the
                    // constructor gave it.
                    DeviceConfig config = new DeviceConfig(this._Device);

                    //讀取 工作模式
                    byte[] Data = new byte[50];
                    // The second argument is the 32-bit integer that BytesUtil builds from the
                    // four address bytes. The reply is written back into Data through the ref
                    // parameter, so a fresh buffer is allocated before each read.
                    if (TM_ReadDeviceData(
                        (byte)0xec,
                        BytesUtil.ToInt(BytesUtil.FromHexString("03000005")), 
                        ref Data) == false)
                    {
                        // A failed transfer ends the whole read at once. The callback gets null
                        // rather than a partly filled config, and the remaining settings are not
                        // requested.
                        IsReading = false;
                        this.Dispatcher.BeginInvoke((Action)(() =>
                        {
                            if (onGetDeviceConfig != null)
                            {
                                onGetDeviceConfig(null);
                            }
                        }), null);
                        // Leaving here skips every later read as well as the final success
                        // callback at the end of the task.
                        return;
                    }
                    // The whole buffer is decoded, including any unused trailing bytes.
                    // GetCmdPackage is relied on to split the reply into comma-separated fields,
                    // with the setting's values starting at index 1.
                    string[] Fields = GetCmdPackage(System.Text.Encoding.ASCII.GetString(Data, 0, Data.Length));
                    // Each setting has a fixed expected field count, here 2: one leading field
                    // plus the mode value. Any other count leaves WorkingMode unchanged without an
                    // error.
                    if (Fields != null && Fields.Length == 2)
                    {
                        try
                        {
                            // A value that Convert.ToInt32 cannot parse is dropped silently by the
                            // empty catch below.
                            config.WorkingMode = Convert.ToInt32(Fields[1]);
                        }
                        catch (Exception)
                        {
                        }
                    }

                    //讀取 裝置時間
                    Data = new byte[50];
                    // The clock reply must hold six values after the leading field: year, month,
                    // day, hour, minute, second.
                    if (TM_ReadDeviceData(
                        (byte)0xec,
                        BytesUtil.ToInt(BytesUtil.FromHexString("03000006")),
                        ref Data) == false)
                    {
                        IsReading = false;
                        this.Dispatcher.BeginInvoke((Action)(() =>
                        {
                            if (onGetDeviceConfig != null)
                            {
                                onGetDeviceConfig(null);
                            }
                        }), null);
                        return;
                    }
                    Fields = GetCmdPackage(System.Text.Encoding.ASCII.GetString(Data, 0, Data.Length));
                    // Exactly seven fields are required. A reply with more or fewer fields leaves
                    // DeviceDateTime unchanged.
                    if (Fields != null && Fields.Length == 7)
                    {
                        try
                        {
                            // Each part is passed through Convert.ToInt32 and back to text, which
                            // strips leading zeros, so "09" becomes "9"; the two-digit year is
                            // taken as 2000 plus its value. The "yyyy/M/d H:m:s" string is then
                            // parsed by Convert.ToDateTime, which reads a four-digit year first in
                            // any culture. A parse failure leaves the previous time in place.
                            config.DeviceDateTime = DateTimeUtil.GetUTCTimestamp(
                                Convert.ToDateTime((2000 + Convert.ToInt32(Fields[1])).ToString() + "/" +
                                Convert.ToInt32(Fields[2]).ToString() + "/" +
                                Convert.ToInt32(Fields[3]).ToString() + " " +
                                Convert.ToInt32(Fields[4]).ToString() + ":" +
                                Convert.ToInt32(Fields[5]).ToString() + ":" +
                                Convert.ToInt32(Fields[6]).ToString()));
                        }
                        catch (Exception)
                        {
                        }
                    }

                    //讀取 擴展選項
                    Data = new byte[50];
                    // The extended-options reply is expected to carry seven single-character flags
                    // after the leading field.
                    if (TM_ReadDeviceData(
                        (byte)0xec,
                        BytesUtil.ToInt(BytesUtil.FromHexString("03000008")),
                        ref Data) == false)
                    {
                        IsReading = false;
                        this.Dispatcher.BeginInvoke((Action)(() =>
                        {
                            if (onGetDeviceConfig != null)
                            {
                                onGetDeviceConfig(null);
                            }
                        }), null);
                        return;
                    }
                    Fields = GetCmdPackage(System.Text.Encoding.ASCII.GetString(Data, 0, Data.Length));
                    // Eight fields are required. Fields[2] and Fields[3] are also exposed as
                    // separate booleans, and all seven are kept together in Extend.
                    if (Fields != null && Fields.Length == 8)
                    {
                        try
                        {
                            // Only the exact text "1" counts as on. Anything else, including " 1"
                            // with a space, reads as off, because this comparison does not trim.
                            config.IsOpenACK = (Fields[2] == "1" ? true : false);
                            config.IsOpenButtonShutdown = (Fields[3] == "1" ? true : false);

                            // Extend keeps all seven flags concatenated without separators.
                            // SetDeviceConfig_TT18_2G_S relies on this seven-character layout when
                            // it rebuilds the option string, replacing only positions 1 and 2.
                            config.Extend = Fields[1] + Fields[2] + Fields[3] + Fields[4] + Fields[5] + Fields[6] + Fields[7];
                        }
                        catch (Exception)
                        {
                        }
                    }

                    //讀取 GPRS APN
                    Data = new byte[64];
                    // The APN, APN name and APN password reads use a 64-byte buffer instead of 50,
                    // so they can hold longer text replies.
                    if (TM_ReadDeviceData(
                        (byte)0xec,
                        BytesUtil.ToInt(BytesUtil.FromHexString("03000012")),
                        ref Data) == false)
                    {
                        IsReading = false;
                        this.Dispatcher.BeginInvoke((Action)(() =>
                        {
                            if (onGetDeviceConfig != null)
                            {
                                onGetDeviceConfig(null);
                            }
                        }), null);
                        return;
                    }
                    Fields = GetCmdPackage(System.Text.Encoding.ASCII.GetString(Data, 0, Data.Length));
                    // The value is stored as the raw field text. Whether any padding is present
                    // depends on how GetCmdPackage splits the reply.
                    if (Fields != null && Fields.Length == 2)
                    {
                        try
                        {
                            config.APN = Fields[1];
                        }
                        catch (Exception)
                        {
                        }
                    }

                    //讀取 GPRS APN名稱
                    Data = new byte[64];
                    // Read order matters only for failure: if any read fails, every setting after
                    // it in this sequence is not read, and the caller gets null.
                    if (TM_ReadDeviceData(
                        (byte)0xec,
                        BytesUtil.ToInt(BytesUtil.FromHexString("03000022")),
                        ref Data) == false)
                    {
                        IsReading = false;
                        this.Dispatcher.BeginInvoke((Action)(() =>
                        {
                            if (onGetDeviceConfig != null)
                            {
                                onGetDeviceConfig(null);
                            }
                        }), null);
                        return;
                    }
                    Fields = GetCmdPackage(System.Text.Encoding.ASCII.GetString(Data, 0, Data.Length));
                    if (Fields != null && Fields.Length == 2)
                    {
                        try
                        {
                            config.APNName = Fields[1];
                        }
                        catch (Exception)
                        {
                        }
                    }

                    //讀取 APN連線密碼
                    Data = new byte[64];
                    // This reply holds the APN connection password. It is copied as text into
                    // APNPassword with no further decoding.
                    if (TM_ReadDeviceData(
                        (byte)0xec,
                        BytesUtil.ToInt(BytesUtil.FromHexString("03000023")),
                        ref Data) == false)
                    {
                        IsReading = false;
                        this.Dispatcher.BeginInvoke((Action)(() =>
                        {
                            if (onGetDeviceConfig != null)
                            {
                                onGetDeviceConfig(null);
                            }
                        }), null);
                        return;
                    }
                    Fields = GetCmdPackage(System.Text.Encoding.ASCII.GetString(Data, 0, Data.Length));
                    if (Fields != null && Fields.Length == 2)
                    {
                        try
                        {
                            config.APNPassword = Fields[1];
                        }
                        catch (Exception)
                        {
                        }
                    }

                    //讀取 DNS
                    Data = new byte[50];
                    // The DNS reply needs exactly three values: an enable flag and two server
                    // addresses.
                    if (TM_ReadDeviceData(
                        (byte)0xec,
                        BytesUtil.ToInt(BytesUtil.FromHexString("03000014")),
                        ref Data) == false)
                    {
                        IsReading = false;
                        this.Dispatcher.BeginInvoke((Action)(() =>
                        {
                            if (onGetDeviceConfig != null)
                            {
                                onGetDeviceConfig(null);
                            }
                        }), null);
                        return;
                    }
                    Fields = GetCmdPackage(System.Text.Encoding.ASCII.GetString(Data, 0, Data.Length));
                    // DNS1 and DNS2 are taken as text even when the flag is off, so the caller can
                    // still see the stored addresses.
                    if (Fields != null && Fields.Length == 4)
                    {
                        try
                        {
                            config.IsEnableDns = (Fields[1] == "1" ? true : false);
                            config.DNS1 = Fields[2];
                            config.DNS2 = Fields[3];
                        }
                        catch (Exception)
                        {
                        }
                    }

                    //讀取 Server
                    Data = new byte[100];
                    // The server reply gets the largest buffer, 100 bytes, because it carries a
                    // host name or address plus a port.
                    if (TM_ReadDeviceData(
                        (byte)0xec,
                        BytesUtil.ToInt(BytesUtil.FromHexString("03000015")),
                        ref Data) == false)
                    {
                        IsReading = false;
                        this.Dispatcher.BeginInvoke((Action)(() =>
                        {
                            if (onGetDeviceConfig != null)
                            {
                                onGetDeviceConfig(null);
                            }
                        }), null);
                        return;
                    }
                    Fields = GetCmdPackage(System.Text.Encoding.ASCII.GetString(Data, 0, Data.Length));
                    // Four fields are expected. Fields[1] is not kept on read, and the write path
                    // recomputes it from the form of IP.
                    if (Fields != null && Fields.Length == 4)
                    {
                        try
                        {
                            // IP is assigned before the port is parsed, so a bad port still leaves
                            // the new IP in config.
                            config.IP = Fields[2];
                            config.Port = Convert.ToInt32(Fields[3]);
                        }
                        catch (Exception)
                        {
                        }
                    }

                    //讀取 日誌上傳時間
                    Data = new byte[50];
                    // This reply holds the upload interval as one integer value. Its unit is
                    // whatever the device uses, and the value is passed through unchanged.
                    if (TM_ReadDeviceData(
                        (byte)0xec,
                        BytesUtil.ToInt(BytesUtil.FromHexString("03000018")),
                        ref Data) == false)
                    {
                        IsReading = false;
                        this.Dispatcher.BeginInvoke((Action)(() =>
                        {
                            if (onGetDeviceConfig != null)
                            {
                                onGetDeviceConfig(null);
                            }
                        }), null);
                        return;
                    }
                    Fields = GetCmdPackage(System.Text.Encoding.ASCII.GetString(Data, 0, Data.Length));
                    // If the interval is not a valid Int32, the conversion throws, the empty catch
                    // swallows it, and Interval keeps its earlier value.
                    if (Fields != null && Fields.Length == 2)
                    {
                        try
                        {
                            config.Interval = Convert.ToInt32(Fields[1]);
                        }
                        catch (Exception)
                        {
                        }
                    }


                    //讀取 協議類型與資料格式
                    Data = new byte[50];
                    // This reply holds the protocol and data-format selector as one integer code.
                    if (TM_ReadDeviceData(
                        (byte)0xec,
                        BytesUtil.ToInt(BytesUtil.FromHexString("03000019")),
                        ref Data) == false)
                    {
                        IsReading = false;
                        this.Dispatcher.BeginInvoke((Action)(() =>
                        {
                            if (onGetDeviceConfig != null)
                            {
                                onGetDeviceConfig(null);
                            }
                        }), null);
                        return;
                    }
                    Fields = GetCmdPackage(System.Text.Encoding.ASCII.GetString(Data, 0, Data.Length));
                    if (Fields != null && Fields.Length == 2)
                    {
                        try
                        {
                            config.ProtocolType = Convert.ToInt32(Fields[1]);
                        }
                        catch (Exception)
                        {
                        }
                    }

                    //讀取 校正參數
                    Data = new byte[50];
                    // The calibration reply carries an enable flag and two signed offsets. A parse
                    // failure here is logged with the raw reply, unlike most other settings.
                    if (TM_ReadDeviceData(
                        (byte)0xec,
                        BytesUtil.ToInt(BytesUtil.FromHexString("03000050")),
                        ref Data) == false)
                    {
                        IsReading = false;
                        this.Dispatcher.BeginInvoke((Action)(() =>
                        {
                            if (onGetDeviceConfig != null)
                            {
                                onGetDeviceConfig(null);
                            }
                        }), null);
                        return;
                    }
                    Fields = GetCmdPackage(System.Text.Encoding.ASCII.GetString(Data, 0, Data.Length));
                    // Four fields are required: the leading field, the enable flag, the
                    // temperature offset and the humidity offset.
                    if (Fields != null && Fields.Length == 4)
                    {
                        try
                        {
                            // Unlike most other flags in this method, this one is trimmed before
                            // the comparison with "1".
                            config.IsOpenCalibration = (Fields[1].Trim() == "1" ? true : false);

                            // When calibration is off, both offsets keep their earlier values and
                            // the offset fields are not parsed at all.
                            if (config.IsOpenCalibration == true)
                            {
                                string Temp;

                                Temp = Fields[2].Trim();
                                // The first character gives the sign. Substring(1, Length - 2)
                                // skips that sign and also the last character. For example, "-1.5"
                                // followed by one more character yields "1.5", which is then
                                // negated to -1.5. A field shorter than two characters makes
                                // Substring throw, and the catch below logs the reply.
                                if (Temp.Substring(0, 1) == "-")
                                {
                                    //溫度校正
                                    //'-' 負數
                                    //'+' 正數
                                    config.TemperatureCalibration = ConvertExtension.ToDouble(Temp.Substring(1, (Temp.Length - 2))) * -1;
                                }
                                else
                                {
                                    //溫度校正
                                    //'-' 負數
                                    //'+' 正數
                                    config.TemperatureCalibration = ConvertExtension.ToDouble(Temp.Substring(1, (Temp.Length - 2)));
                                }

                                // The humidity offset uses the same sign-and-trim rule. If this
                                // step fails, the temperature offset set just above is kept.
                                Temp = Fields[3].Trim();
                                if (Temp.Substring(0, 1) == "-")
                                {
                                    //濕度校正
                                    //'-' 負數
                                    //'+' 正數
                                    config.HumidityCalibration = ConvertExtension.ToDouble(Temp.Substring(1, (Temp.Length - 2))) * -1;
                                }
                                else
                                {
                                    //濕度校正
                                    //'-' 負數
                                    //'+' 正數
                                    config.HumidityCalibration = ConvertExtension.ToDouble(Temp.Substring(1, (Temp.Length - 2)));
                                }
                            }
                        }
                        catch (Exception)
                        {
                            // The whole raw buffer is logged with the "ERROR 050" tag so the reply
                            // that failed to parse can be inspected later.
                            LogHelper.WriteLog(LogFile.Error, "ERROR 050 =>" + System.Text.Encoding.ASCII.GetString(Data, 0, Data.Length));
                        }
                    }

                    //讀取 飛航模式
                    Data = new byte[50];
                    // This reply holds the flight-mode enable flag and two integer values stored
                    // as InFlight and OutFlight.
                    if (TM_ReadDeviceData(
                        (byte)0xec,
                        BytesUtil.ToInt(BytesUtil.FromHexString("03000060")),
                        ref Data) == false)
                    {
                        IsReading = false;
                        this.Dispatcher.BeginInvoke((Action)(() =>
                        {
                            if (onGetDeviceConfig != null)
                            {
                                onGetDeviceConfig(null);
                            }
                        }), null);
                        return;
                    }
                    Fields = GetCmdPackage(System.Text.Encoding.ASCII.GetString(Data, 0, Data.Length));
                    // Four fields are required. With any other count, all three flight values keep
                    // their earlier values.
                    if (Fields != null && Fields.Length == 4)
                    {
                        try
                        {
                            config.IsEnableFlight = (Fields[1] == "1" ? true : false);
                            // InFlight is parsed before OutFlight. If OutFlight fails to parse,
                            // the flag and InFlight already assigned are kept.
                            config.InFlight = Convert.ToInt32(Fields[2]);
                            config.OutFlight = Convert.ToInt32(Fields[3]);
                        }
                        catch (Exception)
                        {
                            // A flight-mode parse failure is logged with the "ERROR 060" tag and
                            // the raw reply, and the read then continues to success.
                            LogHelper.WriteLog(LogFile.Error, "ERROR 060 =>" + System.Text.Encoding.ASCII.GetString(Data, 0, Data.Length));
                        }
                    }


                    // This is reached only when every transfer succeeded. Fields that failed to
                    // parse do not turn the result into null.
                    IsReading = false;
                    this.Dispatcher.BeginInvoke((Action)(() =>
                    {
                        if (onGetDeviceConfig != null)
                        {
                            // The callback receives the object returned by Clone, not the instance
                            // filled in this task, and the callback is skipped when the caller
                            // passed null.
                            onGetDeviceConfig((DeviceConfig)config.Clone());
                        }
                    }), null);
                }
                catch (Exception ex)
                {
                    // The log line carries the window's type name and the exception message. Then
                    // IsReading is cleared and null is reported, the same as for a failed
                    // transfer.
                    LogHelper.WriteLog(LogFile.Error, this.GetType().ToString() + " GetDeviceConfig_TT18_2G_S => " + ex.Message);
                    IsReading = false;
                    this.Dispatcher.BeginInvoke((Action)(() =>
                    {
                        if (onGetDeviceConfig != null)
                        {
                            onGetDeviceConfig(null);
                        }
                    }), null);
                }
            });
            // Start queues the task on the default scheduler, so every USB transfer runs off the
            // calling thread.
            T.Start();


            // True here means only that the read was started. The result, or null on failure,
            // reaches the caller later through onGetDeviceConfig.
            return true;
        }

        /// <summary>
        /// 寫入配置 TT18_2G_S
        /// </summary>
        /// <param name="config"></param>
        /// <param name="onSetDeviceConfig"></param>
        /// <returns></returns>
        public bool SetDeviceConfig_TT18_2G_S(DeviceConfig config, Action<bool> onSetDeviceConfig)
        {
            // A save already under way makes this call return false, and onSetDeviceConfig is not
            // called.
            if (IsSaving == true)
            {
                return false;
            }
            IsSaving = true;

            // The writes run one after another on this task. The first failed write stops the
            // sequence, and settings already sent are not undone by this code.
            Task T = new Task(() =>
            {

                //第三方,带委托的回调函数,最好指定本地语言线程
                SetCultureLanguage();

                try
                {
                    // Every write sends one ASCII command of the form "*Password,NNN,values#". The
                    // three-digit number selects the setting, and the 0xce request with address
                    // "10000000" is the same for all of them.
                    byte[] Data = null;
                    string Cmd = null;

                    //寫入 設定機器編號
                    if (IsFactory == true)
                    {
                        // The device ID is written only when IsFactory is set. Otherwise the
                        // sequence starts with the working mode.
                        Cmd = string.Format("*{0},002,{1}#", Password, config.ID);
                        Data = System.Text.Encoding.ASCII.GetBytes(Cmd);
                        // TM_WriteDeviceData reports success as a bool. False is treated as a
                        // transport failure for the whole save.
                        if (TM_WriteDeviceData(
                            (byte)0xce,
                            BytesUtil.ToInt(BytesUtil.FromHexString("10000000")),
                            Data) == false)
                        {
                            // On a failed write, IsSaving is cleared first, and then false is
                            // queued to the UI thread for the caller.
                            IsSaving = false;
                            this.Dispatcher.BeginInvoke((Action)(() =>
                            {
                                if (onSetDeviceConfig != null)
                                {
                                    onSetDeviceConfig(false);
                                }
                            }), null);
                            // This return leaves the task, so none of the later settings are
                            // written and no read-back runs.
                            return;
                        }
                    }

                    //寫入 工作模式
                    Cmd = string.Format("*{0},005,{1}#", Password, config.WorkingMode);
                    // WorkingMode is written as its plain integer text, the same form that the
                    // read path parses back with Convert.ToInt32.
                    Data = System.Text.Encoding.ASCII.GetBytes(Cmd);
                    if (TM_WriteDeviceData(
                        (byte)0xce,
                        BytesUtil.ToInt(BytesUtil.FromHexString("10000000")),
                        Data) == false)
                    {
                        IsSaving = false;
                        this.Dispatcher.BeginInvoke((Action)(() =>
                        {
                            if (onSetDeviceConfig != null)
                            {
                                onSetDeviceConfig(false);
                            }
                        }), null);
                        return;
                    }

                    //設定時間
                    DateTime Now = DateTime.UtcNow;
                    // The clock is always set from the PC's current UTC time, not from
                    // config.DeviceDateTime. Now is captured once, so all six parts describe the
                    // same instant, each as two digits; for example, a seconds value of 9 is sent
                    // as "09".
                    Cmd = string.Format("*{0},006,{1},{2},{3},{4},{5},{6}#",
                        this.Password,
                        Now.ToString("yy"),
                        Now.ToString("MM"),
                        Now.ToString("dd"),
                        Now.ToString("HH"),
                        Now.ToString("mm"),
                        Now.ToString("ss"));
                    Data = System.Text.Encoding.ASCII.GetBytes(Cmd);
                    // If the clock write fails, the working mode may already have been changed on
                    // the device.
                    if (TM_WriteDeviceData(
                        (byte)0xce,
                        BytesUtil.ToInt(BytesUtil.FromHexString("10000000")),
                        Data) == false)
                    {
                        IsSaving = false;
                        this.Dispatcher.BeginInvoke((Action)(() =>
                        {
                            if (onSetDeviceConfig != null)
                            {
                                onSetDeviceConfig(false);
                            }
                        }), null);
                        return;
                    }

                    //寫入 擴展選項
                    string NewExtend = config.Extend.Substring(0, 1)
                        + (config.IsOpenACK ? "1" : "0")
                        + (config.IsOpenButtonShutdown ? "1" : "0")
                        + config.Extend.Substring(3, 4);
                    // NewExtend keeps character 0 and characters 3 to 6 of the Extend string read
                    // earlier, and replaces characters 1 and 2 with the ACK and button-shutdown
                    // flags. For example, Extend "1001010" with ACK on and button shutdown off
                    // gives "1" + "1" + "0" + "1010" = "1101010". An Extend shorter than seven
                    // characters, or null, throws, which ends in the outer catch and reports
                    // false.
                    Cmd = string.Format("*{0},008,{1}#", Password, NewExtend);
                    Data = System.Text.Encoding.ASCII.GetBytes(Cmd);
                    if (TM_WriteDeviceData(
                        (byte)0xce,
                        BytesUtil.ToInt(BytesUtil.FromHexString("10000000")),
                        Data) == false)
                    {
                        IsSaving = false;
                        this.Dispatcher.BeginInvoke((Action)(() =>
                        {
                            if (onSetDeviceConfig != null)
                            {
                                onSetDeviceConfig(false);
                            }
                        }), null);
                        return;
                    }

                    
                    //寫入 APN
                    Cmd = string.Format("*{0},012,{1}#", Password, config.APN);
                    // The APN text is placed between commas as it is, so its content goes into the
                    // command without escaping.
                    Data = System.Text.Encoding.ASCII.GetBytes(Cmd);
                    if (TM_WriteDeviceData(
                        (byte)0xce,
                        BytesUtil.ToInt(BytesUtil.FromHexString("10000000")),
                        Data) == false)
                    {
                        IsSaving = false;
                        this.Dispatcher.BeginInvoke((Action)(() =>
                        {
                            if (onSetDeviceConfig != null)
                            {
                                onSetDeviceConfig(false);
                            }
                        }), null);
                        return;
                    }

                    //寫入 DNS
                    Cmd = string.Format("*{0},014,{1},{2},{3}#",
                        Password,
                        config.IsEnableDns == true ? 1 : 0,
                        config.DNS1,
                        config.DNS2);
                    // The DNS flag is sent as 1 or 0, followed by both addresses, whether or not
                    // DNS is enabled.
                    Data = System.Text.Encoding.ASCII.GetBytes(Cmd);
                    if (TM_WriteDeviceData(
                        (byte)0xce,
                        BytesUtil.ToInt(BytesUtil.FromHexString("10000000")),
                        Data) == false)
                    {
                        IsSaving = false;
                        this.Dispatcher.BeginInvoke((Action)(() =>
                        {
                            if (onSetDeviceConfig != null)
                            {
                                onSetDeviceConfig(false);
                            }
                        }), null);
                        return;
                    }

                    //寫入 SERVER
                    Cmd = string.Format("*{0},015,{1},{2},{3}#",
                        Password,
                        System.Text.RegularExpressions.Regex.IsMatch(config.IP, @"^((2[0-4]\d|25[0-5]|[01]?\d\d?)\.){3}(2[0-4]\d|25[0-5]|[01]?\d\d?)$") ? 0 : 1,
                        config.IP,
                        config.Port);
                    // The regular expression accepts only four dot-separated numbers, each from 0
                    // to 255. Such an address sends 0 as the first value; anything else, such as a
                    // host name, sends 1.
                    Data = System.Text.Encoding.ASCII.GetBytes(Cmd);
                    if (TM_WriteDeviceData(
                        (byte)0xce,
                        BytesUtil.ToInt(BytesUtil.FromHexString("10000000")),
                        Data) == false)
                    {
                        IsSaving = false;
                        this.Dispatcher.BeginInvoke((Action)(() =>
                        {
                            if (onSetDeviceConfig != null)
                            {
                                onSetDeviceConfig(false);
                            }
                        }), null);
                        return;
                    }

                    //日誌上傳間隔
                    Cmd = string.Format("*{0},018,{1}#", Password, config.Interval);
                    // The interval is sent as the integer held in config, with no range check on
                    // this side.
                    Data = System.Text.Encoding.ASCII.GetBytes(Cmd);
                    if (TM_WriteDeviceData(
                        (byte)0xce,
                        BytesUtil.ToInt(BytesUtil.FromHexString("10000000")),
                        Data) == false)
                    {
                        IsSaving = false;
                        this.Dispatcher.BeginInvoke((Action)(() =>
                        {
                            if (onSetDeviceConfig != null)
                            {
                                onSetDeviceConfig(false);
                            }
                        }), null);
                        return;
                    }

                    //寫入 協議類型與資料格式
                    Cmd = string.Format("*{0},019,{1}#", Password, config.ProtocolType);
                    // ProtocolType is sent as its integer code, the same value the read path
                    // parses from the 03000019 reply.
                    Data = System.Text.Encoding.ASCII.GetBytes(Cmd);
                    if (TM_WriteDeviceData(
                        (byte)0xce,
                        BytesUtil.ToInt(BytesUtil.FromHexString("10000000")),
                        Data) == false)
                    {
                        IsSaving = false;
                        this.Dispatcher.BeginInvoke((Action)(() =>
                        {
                            if (onSetDeviceConfig != null)
                            {
                                onSetDeviceConfig(false);
                            }
                        }), null);
                        return;
                    }

                    //寫入 APN名稱
                    Cmd = string.Format("*{0},022,{1}#", Password, config.APNName);
                    // The APN name and password are written after the protocol type. This differs
                    // from the read order, which matters only for which settings are already
                    // written if a step fails.
                    Data = System.Text.Encoding.ASCII.GetBytes(Cmd);
                    if (TM_WriteDeviceData(
                        (byte)0xce,
                        BytesUtil.ToInt(BytesUtil.FromHexString("10000000")),
                        Data) == false)
                    {
                        IsSaving = false;
                        this.Dispatcher.BeginInvoke((Action)(() =>
                        {
                            if (onSetDeviceConfig != null)
                            {
                                onSetDeviceConfig(false);
                            }
                        }), null);
                        return;
                    }

                    //寫入 APN連線密碼
                    Cmd = string.Format("*{0},023,{1}#", Password, config.APNPassword);
                    // The APN password is sent as plain text inside the command string, like every
                    // other value.
                    Data = System.Text.Encoding.ASCII.GetBytes(Cmd);
                    if (TM_WriteDeviceData(
                        (byte)0xce,
                        BytesUtil.ToInt(BytesUtil.FromHexString("10000000")),
                        Data) == false)
                    {
                        IsSaving = false;
                        this.Dispatcher.BeginInvoke((Action)(() =>
                        {
                            if (onSetDeviceConfig != null)
                            {
                                onSetDeviceConfig(false);
                            }
                        }), null);
                        return;
                    }


                    //寫入 校正參數
                    if (config.TemperatureCalibration != 0 || config.HumidityCalibration != 0)
                    {
                        // A non-zero offset forces calibration on, and this changes the caller's
                        // config object. When both offsets are zero, the IsOpenCalibration value
                        // chosen by the caller is kept.
                        config.IsOpenCalibration = true;
                    }
                    // Each offset becomes text with an explicit sign. For example, 1.5 becomes
                    // "+1.5", 0 becomes "+0", and -0.5 keeps its own minus sign as "-0.5".
                    string Temp, Hum;
                    // Zero counts as non-negative, so it always gets the "+" prefix.
                    if (config.TemperatureCalibration >= 0)
                    {
                        Temp = "+" + config.TemperatureCalibration;
                    }
                    else
                    {
                        Temp = config.TemperatureCalibration + "";
                    }
                    // The humidity offset follows the same rule as temperature. The number text
                    // uses the current thread culture's number format.
                    if (config.HumidityCalibration >= 0)
                    {
                        Hum = "+" + config.HumidityCalibration;
                    }
                    else
                    {
                        Hum = config.HumidityCalibration + "";
                    }
                    // The offsets are sent even when calibration is off. The enable flag goes out
                    // as 1 or 0 before them.
                    Cmd = string.Format("*{0},050,{1},{2},{3}#",
                        Password,
                        config.IsOpenCalibration == true ? 1 : 0,
                        Temp,
                        Hum);
                    Data = System.Text.Encoding.ASCII.GetBytes(Cmd);
                    if (TM_WriteDeviceData(
                        (byte)0xce,
                        BytesUtil.ToInt(BytesUtil.FromHexString("10000000")),
                        Data) == false)
                    {
                        IsSaving = false;
                        this.Dispatcher.BeginInvoke((Action)(() =>
                        {
                            if (onSetDeviceConfig != null)
                            {
                                onSetDeviceConfig(false);
                            }
                        }), null);
                        return;
                    }


                    //寫入 飛航模式
                    Cmd = string.Format("*{0},060,{1},{2},{3}#",
                        Password,
                        config.IsEnableFlight == true ? 1 : 0,
                        config.InFlight,
                        config.OutFlight);
                    // The flight-mode enable flag is sent as 1 or 0, followed by the InFlight and
                    // OutFlight integers.
                    Data = System.Text.Encoding.ASCII.GetBytes(Cmd);
                    if (TM_WriteDeviceData(
                        (byte)0xce,
                        BytesUtil.ToInt(BytesUtil.FromHexString("10000000")),
                        Data) == false)
                    {
                        IsSaving = false;
                        this.Dispatcher.BeginInvoke((Action)(() =>
                        {
                            if (onSetDeviceConfig != null)
                            {
                                onSetDeviceConfig(false);
                            }
                        }), null);
                        return;
                    }

                    // After all writes, the settings are read back through GetDeviceConfig. Its
                    // callback is what clears IsSaving and reports to the caller, so the outcome
                    // arrives only after that read has finished.
                    if (GetDeviceConfig(delegate (DeviceConfig newconfig)
                    {
                        // The read-back callback posts its report through the Dispatcher, so
                        // onSetDeviceConfig always runs on the UI thread.
                        bool isSucceed = newconfig != null;
                        IsSaving = false;
                        this.Dispatcher.BeginInvoke((Action)(() =>
                        {
                            if (onSetDeviceConfig != null)
                            {
                                onSetDeviceConfig(isSucceed);
                            }
                        }), null);
                    }) == false)
                    {
                        // If the read-back cannot be started, the writes have already gone to the
                        // device, but the save is still reported as false.
                        IsSaving = false;
                        this.Dispatcher.BeginInvoke((Action)(() =>
                        {
                            if (onSetDeviceConfig != null)
                            {
                                onSetDeviceConfig(false);
                            }
                        }), null);
                        return;
                    }
                    // This return is needed so that the success path never reaches the failure
                    // report below. That report belongs only to the catch path.
                    return;
                }
                catch (Exception ex)
                {
                    // The log line carries the window's type name and the exception message. This
                    // covers exceptions such as a null or too-short Extend, or a null IP passed to
                    // the regular expression.
                    LogHelper.WriteLog(LogFile.Error, this.GetType().ToString() + " SetDeviceConfig_TT18_2G_S => " + ex.Message);
                }
                // This is reached only after an exception: IsSaving is cleared, and false is
                // queued for the caller.
                IsSaving = false;
                this.Dispatcher.BeginInvoke((Action)(() =>
                {
                    if (onSetDeviceConfig != null)
                    {
                        onSetDeviceConfig(false);
                    }
                }), null);
            });
            // Start queues the task, so this method returns before any write has been sent.
            T.Start();

            // True here means only that the save was started. Success or failure is reported later
            // through onSetDeviceConfig.
            return true;
        }

        
    }
}
