/*
 * Reads and writes a logger's settings over USB as ASCII text on a background task, and reports
 * back to the UI thread through callbacks. The reader runs a fixed series of device reads, splits
 * each ASCII reply into fields and fills a DeviceConfig built from _Device. The writer sends one
 * password-prefixed command per group of settings, in a fixed order, and then starts a read-back
 * through GetDeviceConfig. Both methods use the IsReading and IsSaving flags, which they share
 * with the rest of MainWindow, as re-entry guards, and every path posts its callback through the
 * Dispatcher, passing null or false on failure. Which server fields are read or written depends on
 * whether config.Hardware contains HTTP or MQTT.
 */
using System;
using TZONE.USBLibrary;
using System.Management;
using UsbConfig.Model;



using System.Text.RegularExpressions;
using System.Windows.Threading;
using System.Windows;
using System.Text;
using System.Runtime;
using System.Linq;
using System.Threading.Tasks;

using Microsoft.Win32;

namespace UsbConfig
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// 获取
        /// </summary>
        public Boolean GetDeviceConfig_TT18(Action<Model.DeviceConfig> onGetDeviceConfig)
        {
            // Refuses to start while a read is flagged as running; the caller then gets false and
            // its callback is never invoked. Otherwise the work runs on a new Task and this method
            // returns true at once, and the result arrives later through onGetDeviceConfig on the
            // Dispatcher thread.
            if (IsReading)
                return false;
            IsReading = true;
            new Task(() =>
            {
                // Runs before any parsing on the worker thread; the Convert calls below parse with
                // that thread's current culture.
                SetCultureLanguage();
                try
                {
                    // Starts from values built from _Device, so any field whose reply fails its
                    // piece-count check, or throws while parsing, keeps what the constructor gave
                    // it.
                    Model.DeviceConfig config = new Model.DeviceConfig(_Device);

                    Byte[] buffer = null;

                    buffer = new byte[50];
                    // Every read uses command byte 0xEC, a fresh zeroed buffer sized for that
                    // reply, and an address taken from a hex string. A failed transfer here ends
                    // the whole read with a null result, while a reply that only fails to parse is
                    // skipped.
                    if (!TM_ReadDeviceData((Byte)0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000005")), ref buffer))
                    {
                        IsReading = false;
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (onGetDeviceConfig != null)
                                onGetDeviceConfig.Invoke(null);
                        }));
                        return;
                    }

                    // The whole buffer is decoded, including any unused zero bytes. The reply must
                    // split into exactly two pieces, and pieces[0] is never used, so values start
                    // at index 1.
                    string[] pieces = GetCmdPackage(Encoding.ASCII.GetString(buffer, 0, buffer.Count()));
                    if (pieces != null && pieces.Count() == 2)
                    {
                        try
                        {
                            config.WorkingMode = Convert.ToInt32(pieces[1]); ;
                        }
                        catch (Exception) { }
                    }

                    buffer = new byte[50];
                    if (!TM_ReadDeviceData((Byte)0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000006")), ref buffer))
                    {
                        IsReading = false;
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (onGetDeviceConfig != null)
                                onGetDeviceConfig.Invoke(null);
                        }));
                        return;
                    }

                    pieces = GetCmdPackage(Encoding.ASCII.GetString(buffer, 0, buffer.Count()));
                    // Seven pieces give six integer fields, which are joined as year/month/day
                    // hour:minute:second and turned into a UTC timestamp. Passing each field
                    // through Int32 first drops leading zeros, so "05" becomes "5"; a field that
                    // is not a number throws and leaves DeviceDateTime unchanged.
                    if (pieces != null && pieces.Count() == 7)
                    {
                        try
                        {
                            config.DeviceDateTime = DateTimeUtil.GetUTCTimestamp(
                                        Convert.ToDateTime((2000 + Convert.ToInt32(pieces[1])).ToString() + "/" +
                                        Convert.ToInt32(pieces[2]).ToString() + "/" + Convert.ToInt32(pieces[3]).ToString() +
                                        " " + Convert.ToInt32(pieces[4]).ToString() + ":" +
                                        Convert.ToInt32(pieces[5]).ToString() + ":" + Convert.ToInt32(pieces[6]).ToString()));
                        }
                        catch (Exception) { }
                    }

                    buffer = new byte[50];
                    if (!TM_ReadDeviceData((Byte)0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000008")), ref buffer))
                    {
                        IsReading = false;
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (onGetDeviceConfig != null)
                                onGetDeviceConfig.Invoke(null);
                        }));
                        return;
                    }

                    pieces = GetCmdPackage(Encoding.ASCII.GetString(buffer, 0, buffer.Count()));
                    // Eight pieces give seven fields. pieces[2] and pieces[3] set ACK and button
                    // shutdown, and all seven are also kept, concatenated, in Extend. If each
                    // field is one character, Extend indexes 1 and 2 hold those same two flags,
                    // which is the layout the save path relies on when it rebuilds the string by
                    // position.
                    if (pieces != null && pieces.Count() == 8)
                    {
                        try
                        {
                            config.IsOpenACK = pieces[2] == "1" ? true : false;
                            config.IsOpenButtonShutdown = pieces[3] == "1" ? true : false; ;
                            config.Extend = pieces[1] + pieces[2] + pieces[3] + pieces[4] + pieces[5] + pieces[6] + pieces[7];
                        }
                        catch (Exception) { }
                    }

                    // This reply gets a larger 64-byte buffer. Four pieces give the APN type and
                    // the authentication type as integers, followed by the APN text.
                    buffer = new byte[64];
                    if (!TM_ReadDeviceData((Byte)0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000012")), ref buffer))
                    {
                        IsReading = false;
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (onGetDeviceConfig != null)
                                onGetDeviceConfig.Invoke(null);
                        }));
                        return;
                    }

                    pieces = GetCmdPackage(Encoding.ASCII.GetString(buffer, 0, buffer.Count()));
                    if (pieces != null && pieces.Count() == 4)
                    {
                        try
                        {
                            config.APNType = Convert.ToInt32(pieces[1]);
                            config.APNAuthType = Convert.ToInt32(pieces[2]);
                            config.APN = pieces[3];
                        }
                        catch (Exception) { }
                    }

                    // The APN user name and password come from a 100-byte reply that must split
                    // into exactly three pieces.
                    buffer = new byte[100];
                    if (!TM_ReadDeviceData((Byte)0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000013")), ref buffer))
                    {
                        IsReading = false;
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (onGetDeviceConfig != null)
                                onGetDeviceConfig.Invoke(null);
                        }));
                        return;
                    }

                    pieces = GetCmdPackage(Encoding.ASCII.GetString(buffer, 0, buffer.Count()));
                    if (pieces != null && pieces.Count() == 3)
                    {
                        try
                        {
                            config.APNName = pieces[1];
                            config.APNPassword = pieces[2];
                        }
                        catch (Exception) { }
                    }

                    buffer = new byte[50];
                    if (!TM_ReadDeviceData((Byte)0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000014")), ref buffer))
                    {
                        IsReading = false;
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (onGetDeviceConfig != null)
                                onGetDeviceConfig.Invoke(null);
                        }));
                        return;
                    }

                    pieces = GetCmdPackage(Encoding.ASCII.GetString(buffer, 0, buffer.Count()));
                    // DNS is enabled only when the field is exactly "1"; the two addresses are
                    // stored as text and are not checked.
                    if (pieces != null && pieces.Count() == 4)
                    {
                        try
                        {
                            config.IsEnableDns = pieces[1] == "1" ? true : false;
                            config.DNS1 = pieces[2];
                            config.DNS2 = pieces[3];
                        }
                        catch (Exception) { }
                    }


                    // The server fields are cleared before the optional server reads, so a failed
                    // or short reply leaves IP empty, Port at 0 and the MQTT fields empty, rather
                    // than values from _Device.
                    config.IP = "";
                    config.Port = 0;

                    config.MqttUserName = "";
                    config.MqttPassword = "";
                    config.MqttPublishTopic = "";
                    config.MqttSubscribeTopic = "";

                    buffer = new byte[100];
                    // Unlike the other reads, a failed transfer here does not end the read; it
                    // only leaves the cleared fields. pieces[1] is skipped and the target starts
                    // at pieces[2]; the piece count is checked as a minimum, not an exact number.
                    if (TM_ReadDeviceData((Byte)0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000015")), ref buffer))
                    {
                        pieces = GetCmdPackage(Encoding.ASCII.GetString(buffer, 0, buffer.Count()));
                        if (pieces != null)
                        {
                            try
                            {
                                // The HTTP test comes first, so a Hardware string that contains
                                // both HTTP and MQTT is treated as HTTP. If the port text is not a
                                // number, the exception is caught after the URL or IP has already
                                // been stored, so the port stays at 0.
                                if (config.Hardware.ToUpper().Contains("HTTP"))
                                {
                                    if (pieces.Count() >= 4)
                                    {
                                        config.HttpUrl = pieces[2];
                                        config.Port = Convert.ToInt32(pieces[3]);
                                    }
                                }
                                else if (config.Hardware.ToUpper().Contains("MQTT"))
                                {
                                    // MQTT needs at least six pieces because the user name and
                                    // password follow the address and port.
                                    if (pieces.Count() >= 6)
                                    {
                                        config.IP = pieces[2];
                                        config.Port = Convert.ToInt32(pieces[3]);

                                        config.MqttUserName = pieces[4];
                                        config.MqttPassword = pieces[5];
                                    }
                                }
                                else
                                {
                                    if (pieces.Count() >= 4)
                                    {
                                        config.IP = pieces[2];
                                        config.Port = Convert.ToInt32(pieces[3]);
                                    }
                                }
                            }
                            catch (Exception) { }
                        }
                    }

                    // Topics are read only for MQTT hardware. As with the server read, a failed
                    // transfer is tolerated and leaves both topics empty.
                    if (config.Hardware.ToUpper().Contains("MQTT"))
                    {
                        buffer = new byte[100];
                        if (TM_ReadDeviceData((Byte)0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000016")), ref buffer))
                        {
                            pieces = GetCmdPackage(Encoding.ASCII.GetString(buffer, 0, buffer.Count()));
                            if (pieces != null && pieces.Count() >= 3)
                            {
                                try
                                {
                                    config.MqttPublishTopic = pieces[1];
                                    config.MqttSubscribeTopic = pieces[2];
                                }
                                catch (Exception) { }
                            }
                        }
                    }




                    buffer = new byte[50];
                    // The reporting interval is an integer taken from two pieces. From here on, a
                    // failed transfer ends the read with null again.
                    if (!TM_ReadDeviceData((Byte)0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000018")), ref buffer))
                    {
                        IsReading = false;
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (onGetDeviceConfig != null)
                                onGetDeviceConfig.Invoke(null);
                        }));
                        return;
                    }

                    pieces = GetCmdPackage(Encoding.ASCII.GetString(buffer, 0, buffer.Count()));
                    if (pieces != null && pieces.Count() == 2)
                    {
                        try
                        {
                            config.Interval = Convert.ToInt32(pieces[1]);
                        }
                        catch (Exception) { }
                    }


                    buffer = new byte[50];
                    // The protocol type is an integer taken from two pieces.
                    if (!TM_ReadDeviceData((Byte)0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000019")), ref buffer))
                    {
                        IsReading = false;
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (onGetDeviceConfig != null)
                                onGetDeviceConfig.Invoke(null);
                        }));
                        return;
                    }

                    pieces = GetCmdPackage(Encoding.ASCII.GetString(buffer, 0, buffer.Count()));
                    if (pieces != null && pieces.Count() == 2)
                    {
                        try
                        {
                            config.ProtocolType = Convert.ToInt32(pieces[1]);
                        }
                        catch (Exception) { }
                    }

                    buffer = new byte[50];
                    if (!TM_ReadDeviceData((Byte)0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000050")), ref buffer))
                    {
                        IsReading = false;
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (onGetDeviceConfig != null)
                                onGetDeviceConfig.Invoke(null);
                        }));
                        return;
                    }

                    pieces = GetCmdPackage(Encoding.ASCII.GetString(buffer, 0, buffer.Count()));
                    // Four pieces give an enable flag followed by signed temperature and humidity
                    // offsets. The offsets are parsed only when the trimmed flag is exactly "1",
                    // so with calibration off both offsets keep their constructor values.
                    if (pieces != null && pieces.Count() == 4)
                    {
                        try
                        {
                            config.IsOpenCalibration = pieces[1].Trim() == "1" ? true : false;
                            if (config.IsOpenCalibration)
                            {
                                string temp = pieces[2].Trim();
                                // A leading "-" negates the number parsed from the text that
                                // starts after the first character and drops the last character;
                                // any other first character gives a positive value. An empty or
                                // one-character field makes Substring throw, and the raw reply is
                                // then logged.
                                if (temp.Substring(0, 1) == "-")
                                {
                                    config.TemperatureCalibration = (-1) * ConvertExtension.ToDouble(temp.Substring(1, temp.Length - 2));
                                }
                                else
                                {
                                    config.TemperatureCalibration = ConvertExtension.ToDouble(temp.Substring(1, temp.Length - 2));
                                }
                                temp = pieces[3].Trim();
                                if (temp.Substring(0, 1) == "-")
                                {
                                    config.HumidityCalibration = (-1) * ConvertExtension.ToDouble(temp.Substring(1, temp.Length - 2));
                                }
                                else
                                {
                                    config.HumidityCalibration = ConvertExtension.ToDouble(temp.Substring(1, temp.Length - 2));
                                }
                            }

                        }
                        catch (Exception)
                        {
                            // Only this read and the flight read log the raw reply when parsing
                            // fails; the other fields fail without a trace.
                            LogHelper.WriteLog(LogFile.Error, "ERROR 050 =>" + Encoding.ASCII.GetString(buffer, 0, buffer.Count()));
                        }
                    }

                    buffer = new byte[50];
                    if (!TM_ReadDeviceData((Byte)0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000060")), ref buffer))
                    {
                        IsReading = false;
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (onGetDeviceConfig != null)
                                onGetDeviceConfig.Invoke(null);
                        }));
                        return;
                    }

                    pieces = GetCmdPackage(Encoding.ASCII.GetString(buffer, 0, buffer.Count()));
                    // The flight settings are an enable flag plus the in-flight and out-of-flight
                    // values as integers. A parse failure is logged, but the read still completes
                    // with the other fields.
                    if (pieces != null && pieces.Count() == 4)
                    {
                        try
                        {
                            config.IsEnableFlight = pieces[1] == "1" ? true : false;
                            config.InFlight = Convert.ToInt32(pieces[2]);
                            config.OutFlight = Convert.ToInt32(pieces[3]);
                        }
                        catch (Exception)
                        {
                            LogHelper.WriteLog(LogFile.Error, "ERROR 060 =>" + Encoding.ASCII.GetString(buffer, 0, buffer.Count()));
                        }
                    }

                    // Once every read is done, the flag is cleared before the callback is posted.
                    // The callback receives Clone() of the config rather than the object this task
                    // filled.
                    IsReading = false;
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        if (onGetDeviceConfig != null)
                            onGetDeviceConfig.Invoke((Model.DeviceConfig)config.Clone());
                    }));
                }
                catch (Exception ex)
                {
                    // Any exception not caught around a single field ends the read with a null
                    // result after it is logged. This includes a throwing transfer, or a null
                    // Hardware reaching ToUpper.
                    LogHelper.WriteLog(LogFile.Error, this.GetType().ToString() + " GetDeviceConfig_TT18 => " + ex.Message);
                    IsReading = false;
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        if (onGetDeviceConfig != null)
                            onGetDeviceConfig.Invoke(null);
                    }));
                }

            }).Start();

            return true;
        }

        /// <summary>
        /// 设置
        /// </summary>
        public bool SetDeviceConfig_TT18(Model.DeviceConfig config, Action<bool> onSetDeviceConfig)
        {
            // Refuses to start while a save is flagged. Otherwise it returns true at once and
            // reports the outcome later through onSetDeviceConfig on the Dispatcher thread. Every
            // write is an ASCII command "*{Password},NNN,...#" sent with command byte 0xCE to the
            // same address. The first failed write stops the sequence and reports false, and the
            // writes already sent stay applied on the device.
            if (IsSaving)
                return false;

            IsSaving = true;

            new Task(() =>
            {
                SetCultureLanguage();
                try
                {
                    Byte[] buffer = null;

                    // The device ID is written only in factory mode, and it goes first, before any
                    // other setting.
                    if (IsFactory)
                    {
                        string commd = $"*{Password},002,{config.ID}#";
                        buffer = Encoding.ASCII.GetBytes(commd);
                        if (!TM_WriteDeviceData((Byte)0xCE, 805306368, buffer))
                        {
                            IsSaving = false;
                            Dispatcher.BeginInvoke(new Action(() =>
                            {
                                if (onSetDeviceConfig != null)
                                    onSetDeviceConfig.Invoke(false);
                            }));
                            return;
                        }
                    }
                    // The working mode is sent as its integer, the same value the read path parses
                    // into WorkingMode.
                    string cmd = $"*{Password},005,{config.WorkingMode}#";
                    buffer = Encoding.ASCII.GetBytes(cmd);
                    if (!TM_WriteDeviceData((Byte)0xCE, 805306368, buffer))
                    {
                        IsSaving = false;
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (onSetDeviceConfig != null)
                                onSetDeviceConfig.Invoke(false);
                        }));
                        return;
                    }

                    // The clock is set from the PC's current UTC time, not from
                    // config.DeviceDateTime. Each field, the year included, is padded to two
                    // digits, so hour 9, minute 5 and second 3 are sent as 09,05,03.
                    DateTime now = DateTime.UtcNow;

                    cmd = $"*{Password},006,{now.ToString("yy")},{now.ToString("MM")},{now.ToString("dd")}"
                        + $",{now.ToString("HH")},{now.ToString("mm")},{now.ToString("ss")}#";
                    buffer = Encoding.ASCII.GetBytes(cmd);
                    if (!TM_WriteDeviceData((Byte)0xCE, 805306368, buffer))
                    {
                        IsSaving = false;
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (onSetDeviceConfig != null)
                                onSetDeviceConfig.Invoke(false);
                        }));
                        return;
                    }

                    // Rebuilds the extension string by position: it keeps index 0, puts the ACK
                    // and button-shutdown flags at indexes 1 and 2, and keeps indexes 3 to 6. For
                    // example, Extend "1000011" with both flags on gives "1" + "1" + "1" + "0011"
                    // = "1110011". Extend must hold at least seven characters, or Substring throws
                    // and the save reports false.
                    string extent = config.Extend.Substring(0, 1) + (config.IsOpenACK ? "1" : "0")
                        + (config.IsOpenButtonShutdown ? "1" : "0") + config.Extend.Substring(3, 4);
                    cmd = $"*{Password},008,{extent}#";
                    buffer = Encoding.ASCII.GetBytes(cmd);
                    if (!TM_WriteDeviceData((Byte)0xCE, 805306368, buffer))
                    {
                        IsSaving = false;
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (onSetDeviceConfig != null)
                                onSetDeviceConfig.Invoke(false);
                        }));
                        return;
                    }

                    // The APN type, authentication type and APN go in one command. The values are
                    // inserted as they are, with commas between fields and # closing the command.
                    string extype = $"*{Password},012,{config.APNType},{config.APNAuthType},{config.APN}#";
                    buffer = Encoding.ASCII.GetBytes(extype);
                    if (!TM_WriteDeviceData((Byte)0xCE, 805306368, buffer))
                    {
                        IsSaving = false;
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (onSetDeviceConfig != null)
                                onSetDeviceConfig.Invoke(false);
                        }));
                        return;
                    }

                    // The user name and password follow in a separate command, to match the
                    // separate three-piece read.
                    extype = $"*{Password},013,{config.APNName},{config.APNPassword}#";
                    buffer = Encoding.ASCII.GetBytes(extype);
                    if (!TM_WriteDeviceData((Byte)0xCE, 805306368, buffer))
                    {
                        IsSaving = false;
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (onSetDeviceConfig != null)
                                onSetDeviceConfig.Invoke(false);
                        }));
                        return;
                    }

                    // The DNS enable flag is sent as 1 or 0, followed by both addresses as text.
                    extype = $"*{Password},014,{(config.IsEnableDns ? 1 : 0)},{config.DNS1},{config.DNS2}#";
                    buffer = Encoding.ASCII.GetBytes(extype);
                    if (!TM_WriteDeviceData((Byte)0xCE, 805306368, buffer))
                    {
                        IsSaving = false;
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (onSetDeviceConfig != null)
                                onSetDeviceConfig.Invoke(false);
                        }));
                        return;
                    }

                    string extype2;

                    if (config.Hardware.ToUpper().Contains("HTTP"))
                    {
                        extype = $"*{Password},015,{(Regex.IsMatch(config.HttpUrl, @"^((2[0-4]\d|25[0-5]|[01]?\d\d?)\.){3}(2[0-4]\d|25[0-5]|[01]?\d\d?)$") ? 0 : 1)},{config.HttpUrl},{config.Port}#";
                        buffer = Encoding.ASCII.GetBytes(extype);
                        if (!TM_WriteDeviceData((Byte)0xCE, 805306368, buffer))
                        {
                            IsSaving = false;
                            Dispatcher.BeginInvoke(new Action(() =>
                            {
                                if (onSetDeviceConfig != null)
                                    onSetDeviceConfig.Invoke(false);
                            }));
                            return;
                        }
                    }
                    else if (config.Hardware.ToUpper().Contains("MQTT"))
                    {
                        // MQTT adds the user name and password after the address and port, then
                        // sends the publish and subscribe topics as a second command.
                        extype = $"*{Password},015,{(Regex.IsMatch(config.IP, @"^((2[0-4]\d|25[0-5]|[01]?\d\d?)\.){3}(2[0-4]\d|25[0-5]|[01]?\d\d?)$") ? 0 : 1)},{config.IP},{config.Port},{config.MqttUserName},{config.MqttPassword}#";
                        buffer = Encoding.ASCII.GetBytes(extype);
                        if (!TM_WriteDeviceData((Byte)0xCE, 805306368, buffer))
                        {
                            IsSaving = false;
                            Dispatcher.BeginInvoke(new Action(() =>
                            {
                                if (onSetDeviceConfig != null)
                                    onSetDeviceConfig.Invoke(false);
                            }));
                            return;
                        }

                        extype2 = $"*{Password},016,{config.MqttPublishTopic},{config.MqttSubscribeTopic}#";
                        buffer = Encoding.ASCII.GetBytes(extype2);
                        if (!TM_WriteDeviceData((Byte)0xCE, 805306368, buffer))
                        {
                            IsSaving = false;
                            Dispatcher.BeginInvoke(new Action(() =>
                            {
                                if (onSetDeviceConfig != null)
                                    onSetDeviceConfig.Invoke(false);
                            }));
                            return;
                        }
                    }
                    else
                    {
                        // Hardware that is neither HTTP nor MQTT sends only the address flag, the
                        // IP and the port.
                        extype = $"*{Password},015,{(Regex.IsMatch(config.IP, @"^((2[0-4]\d|25[0-5]|[01]?\d\d?)\.){3}(2[0-4]\d|25[0-5]|[01]?\d\d?)$") ? 0 : 1)},{config.IP},{config.Port}#";
                        buffer = Encoding.ASCII.GetBytes(extype);
                        if (!TM_WriteDeviceData((Byte)0xCE, 805306368, buffer))
                        {
                            IsSaving = false;
                            Dispatcher.BeginInvoke(new Action(() =>
                            {
                                if (onSetDeviceConfig != null)
                                    onSetDeviceConfig.Invoke(false);
                            }));
                            return;
                        }
                    }

                    // The interval and protocol type are sent as integers whichever server branch
                    // ran.
                    extype2 = $"*{Password},018,{config.Interval}#";
                    buffer = Encoding.ASCII.GetBytes(extype2);
                    if (!TM_WriteDeviceData((Byte)0xCE, 805306368, buffer))
                    {
                        IsSaving = false;
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (onSetDeviceConfig != null)
                                onSetDeviceConfig.Invoke(false);
                        }));
                        return;
                    }
                    extype2 = $"*{Password},019,{config.ProtocolType}#";
                    buffer = Encoding.ASCII.GetBytes(extype2);
                    if (!TM_WriteDeviceData((Byte)0xCE, 805306368, buffer))
                    {
                        IsSaving = false;
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (onSetDeviceConfig != null)
                                onSetDeviceConfig.Invoke(false);
                        }));
                        return;
                    }

                    // A nonzero temperature or humidity offset forces calibration on, but zero
                    // offsets never turn it off. This also changes the config object the caller
                    // passed in.
                    if (config.TemperatureCalibration != 0 || config.HumidityCalibration != 0)
                    {
                        config.IsOpenCalibration = true;
                    }
                    
                    // Each offset carries an explicit sign: 0.5 becomes "+0.5", 0 becomes "+0" and
                    // -1.2 stays "-1.2". The number text comes from double.ToString with the
                    // thread's current culture.
                    string temp = config.TemperatureCalibration >= 0 ? ("+" + config.TemperatureCalibration) : config.TemperatureCalibration.ToString();
                    string humi = config.HumidityCalibration >= 0 ? ("+" + config.HumidityCalibration) : config.HumidityCalibration.ToString();

                    extype = $"*{Password},050,{(config.IsOpenCalibration ? 1 : 0)},{temp},{humi}#";
                    buffer = Encoding.ASCII.GetBytes(extype);
                    if (!TM_WriteDeviceData((Byte)0xCE, 805306368, buffer))
                    {
                        IsSaving = false;
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (onSetDeviceConfig != null)
                                onSetDeviceConfig.Invoke(false);
                        }));
                        return;
                    }


                    // Flight mode is sent as an enable value of 1 or 0, followed by the in-flight
                    // and out-of-flight values.
                    extype = $"*{Password},060,{(config.IsEnableFlight ? 1 : 0)},{config.InFlight},{config.OutFlight}#";
                    buffer = Encoding.ASCII.GetBytes(extype);
                    if (!TM_WriteDeviceData((Byte)0xCE, 805306368, buffer))
                    {
                        IsSaving = false;
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (onSetDeviceConfig != null)
                                onSetDeviceConfig.Invoke(false);
                        }));
                        return;
                    }
                    // After every write succeeds, the save ends by starting GetDeviceConfig, and
                    // the result is reported from its callback, so IsSaving is cleared only when
                    // that read finishes. If GetDeviceConfig refuses to start, false is reported
                    // at once.
                    if (!GetDeviceConfig((newconfig) =>
                    {
                        bool isSucceed = newconfig != null;
                        IsSaving = false;
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (onSetDeviceConfig != null)
                                onSetDeviceConfig.Invoke(isSucceed);
                        }));
                    }))
                    {
                        IsSaving = false;
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (onSetDeviceConfig != null)
                                onSetDeviceConfig.Invoke(false);
                        }));
                    }
                }
                catch (Exception ex)
                {
                    // Exceptions end the save with false after they are logged; these include a
                    // short Extend, or a null Hardware or IP.
                    LogHelper.WriteLog(LogFile.Error, this.GetType().ToString() + " SetDeviceConfig_TT18 => " + ex.Message);
                    IsSaving = false;
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        if (onSetDeviceConfig != null)
                            onSetDeviceConfig.Invoke(false);
                    }));
                }
            }).Start();

            return true;
        }
    }
}
