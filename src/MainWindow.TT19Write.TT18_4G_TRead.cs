/*
 * Pushes a whole device configuration to a TT19-family logger and reads one back from a TT18 4G
 * unit, each as a chain of USB transfers run on a background task. SetDeviceConfig_TT19 turns a
 * DeviceConfig into a fixed sequence of ASCII commands shaped as *password,code,fields#. It sends
 * each one with TM_WriteDeviceData, stops at the first failed write, and finally calls
 * GetDeviceConfig to check that the device answers. GetDeviceConfig_TT18_4G_T goes the other way:
 * it reads one response per setting with TM_ReadDeviceData, splits it with GetCmdPackage and fills
 * a new DeviceConfig. The IsSaving and IsReading flags stop a second call from starting while one
 * is running, and each outcome reaches the caller's callback through the UI dispatcher.
 */
using System;
using System.Linq;
using System.Management;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Markup;
using TZONE.USBLibrary;
using UsbConfig.Model;

namespace UsbConfig
{
	public partial class MainWindow : Window
	{
		/// <summary>
		/// Returns false at once, without touching the device, when a save is already running.
		/// Otherwise it returns true straight away and reports the real outcome later through
		/// onSetDeviceConfig, which may be null. IsSaving stays true until that outcome is posted,
		/// including while the final read-back runs.
		/// </summary>
		public bool SetDeviceConfig_TT19(DeviceConfig config, Action<bool> onSetDeviceConfig)
		{
			if (this.IsSaving)
			{
				return false;
			}
			this.IsSaving = true;
			// The body runs off the UI thread, so every result goes back through
			// Dispatcher.BeginInvoke. BeginInvoke only queues the callback, so by the time it
			// runs, the task has already cleared IsSaving.
			new Task(delegate()
			{
				this.SetCultureLanguage();
				try
				{
					// Every command below follows the same pattern: format, ASCII-encode, write,
					// and on failure clear IsSaving, post false and return. Commands written
					// before a failure stay applied on the device, and the later ones are never
					// sent.
					byte[] data = null;
					bool written;
					// The 002 command carrying config.ID is sent only in factory mode. In normal
					// mode the sequence starts with 003 or 005.
					if (this.IsFactory)
					{
						data = Encoding.ASCII.GetBytes(string.Format("*{0},002,{1}#", this.Password, config.ID));
						written = this.TM_WriteDeviceData(206, 805306368, data);
						if (!written)
						{
							this.IsSaving = false;
							this.Dispatcher.BeginInvoke(new Action(delegate()
							{
								if (onSetDeviceConfig != null)
								{
									onSetDeviceConfig(false);
								}
							}), new object[0]);
							return;
						}
					}
					// Only the four TT19 variants get the 003 alarm command. It reads element 0 of
					// the temperature and humidity alarm lists, so an empty list throws, ends in
					// the outer catch and is reported as false.
					if (this._Device.DType == DeviceType.TT19 || this._Device.DType == DeviceType.TT19SI || this._Device.DType == DeviceType.TT19EX || this._Device.DType == DeviceType.TT19SE)
					{
						data = Encoding.ASCII.GetBytes(string.Format("*{0},003,{1},{2},{3},{4},{5}#", new object[]
						{
							this.Password,
							config.TemperatureAlarmList0[0].H,
							config.TemperatureAlarmList0[0].L,
							config.HumidityAlarmList0[0].H,
							config.HumidityAlarmList0[0].L,
							config.AlarmInterval
						}));
						written = this.TM_WriteDeviceData(206, 805306368, data);
						if (!written)
						{
							this.IsSaving = false;
							this.Dispatcher.BeginInvoke(new Action(delegate()
							{
								if (onSetDeviceConfig != null)
								{
									onSetDeviceConfig(false);
								}
							}), new object[0]);
							return;
						}
					}
					data = Encoding.ASCII.GetBytes(string.Format("*{0},005,{1}#", this.Password, config.WorkingMode));
					written = this.TM_WriteDeviceData(206, 805306368, data);
					if (!written)
					{
						this.IsSaving = false;
						this.Dispatcher.BeginInvoke(new Action(delegate()
						{
							if (onSetDeviceConfig != null)
							{
								onSetDeviceConfig(false);
							}
						}), new object[0]);
						return;
					}
					// The clock is set from UTC with two digits per field. The read path rebuilds
					// the year as 2000 plus the two-digit value, so a yy field of n is read back
					// as 2000 + n.
					DateTime utcNow = DateTime.UtcNow;
					data = Encoding.ASCII.GetBytes(string.Format("*{0},006,{1},{2},{3},{4},{5},{6}#", new object[]
					{
						this.Password,
						utcNow.ToString("yy"),
						utcNow.ToString("MM"),
						utcNow.ToString("dd"),
						utcNow.ToString("HH"),
						utcNow.ToString("mm"),
						utcNow.ToString("ss")
					}));
					written = this.TM_WriteDeviceData(206, 805306368, data);
					if (!written)
					{
						this.IsSaving = false;
						this.Dispatcher.BeginInvoke(new Action(delegate()
						{
							if (onSetDeviceConfig != null)
							{
								onSetDeviceConfig(false);
							}
						}), new object[0]);
						return;
					}
					// Rebuilds the seven-character Extend flag string. It keeps characters 0, 3, 5
					// and 6 from the current value and replaces index 1 with ACK, index 2 with
					// button shutdown and index 4 with the temperature unit, which is 1 only when
					// TemperatureUnit is exactly 1. For example, Extend "0001000" with ACK on,
					// shutdown off and unit 1 gives "0101100". If Extend is shorter than seven
					// characters, Substring throws and the outer catch reports false.
					string newValue = config.Extend.Substring(0, 1) + (config.IsOpenACK ? "1" : "0") + (config.IsOpenButtonShutdown ? "1" : "0") + config.Extend.Substring(3, 1) + ((config.TemperatureUnit == 1) ? "1" : "0") + config.Extend.Substring(5, 2);
					data = Encoding.ASCII.GetBytes(string.Format("*{0},008,{1}#", this.Password, newValue));
					written = this.TM_WriteDeviceData(206, 805306368, data);
					if (!written)
					{
						this.IsSaving = false;
						this.Dispatcher.BeginInvoke(new Action(delegate()
						{
							if (onSetDeviceConfig != null)
							{
								onSetDeviceConfig(false);
							}
						}), new object[0]);
						return;
					}
					string apnCmd = string.Format("*{0},012,{1},{2},{3}#", new object[]
					{
						this.Password,
						config.APNType,
						config.APNAuthType,
						config.APN
					});
					data = Encoding.ASCII.GetBytes(apnCmd);
					written = this.TM_WriteDeviceData(206, 805306368, data);
					if (!written)
					{
						this.IsSaving = false;
						this.Dispatcher.BeginInvoke(new Action(delegate()
						{
							if (onSetDeviceConfig != null)
							{
								onSetDeviceConfig(false);
							}
						}), new object[0]);
						return;
					}
					string apnLoginCmd = string.Format("*{0},013,{1},{2}#", this.Password, config.APNName, config.APNPassword);
					data = Encoding.ASCII.GetBytes(apnLoginCmd);
					written = this.TM_WriteDeviceData(206, 805306368, data);
					if (!written)
					{
						this.IsSaving = false;
						this.Dispatcher.BeginInvoke(new Action(delegate()
						{
							if (onSetDeviceConfig != null)
							{
								onSetDeviceConfig(false);
							}
						}), new object[0]);
						return;
					}
					// The DNS enable flag is sent as 1 or 0, followed by both server strings as
					// given.
					data = Encoding.ASCII.GetBytes(string.Format("*{0},014,{1},{2},{3}#", new object[]
					{
						this.Password,
						config.IsEnableDns ? 1 : 0,
						config.DNS1,
						config.DNS2
					}));
					written = this.TM_WriteDeviceData(206, 805306368, data);
					if (!written)
					{
						this.IsSaving = false;
						this.Dispatcher.BeginInvoke(new Action(delegate()
						{
							if (onSetDeviceConfig != null)
							{
								onSetDeviceConfig(false);
							}
						}), new object[0]);
						return;
					}
					// Hardware decides the layout of the server command. The check ignores case,
					// and HTTP wins when both HTTP and MQTT appear. A null Hardware throws and
					// ends in the outer catch.
					if (config.Hardware.ToUpper().Contains("HTTP"))
					{
						// The first field is 0 when config.HttpUrl is a dotted IPv4 literal (each
						// octet 0-255) and 1 otherwise.
						string httpServerCmd = string.Format("*{0},015,{1},{2},{3}#", new object[]
						{
							this.Password,
							Regex.IsMatch(config.HttpUrl, "^((2[0-4]\\d|25[0-5]|[01]?\\d\\d?)\\.){3}(2[0-4]\\d|25[0-5]|[01]?\\d\\d?)$") ? 0 : 1,
							config.HttpUrl,
							config.Port
						});
						data = Encoding.ASCII.GetBytes(httpServerCmd);
						written = this.TM_WriteDeviceData(206, 805306368, data);
						if (!written)
						{
							this.IsSaving = false;
							this.Dispatcher.BeginInvoke(new Action(delegate()
							{
								if (onSetDeviceConfig != null)
								{
									onSetDeviceConfig(false);
								}
							}), new object[0]);
							return;
						}
					}
					else if (config.Hardware.ToUpper().Contains("MQTT"))
					{
						// MQTT uses the same 015 code but appends the user name and password, and
						// runs the IPv4 test on config.IP instead of HttpUrl.
						string mqttServerCmd = string.Format("*{0},015,{1},{2},{3},{4},{5}#", new object[]
						{
							this.Password,
							Regex.IsMatch(config.IP, "^((2[0-4]\\d|25[0-5]|[01]?\\d\\d?)\\.){3}(2[0-4]\\d|25[0-5]|[01]?\\d\\d?)$") ? 0 : 1,
							config.IP,
							config.Port,
							config.MqttUserName,
							config.MqttPassword
						});
						data = Encoding.ASCII.GetBytes(mqttServerCmd);
						written = this.TM_WriteDeviceData(206, 805306368, data);
						if (!written)
						{
							this.IsSaving = false;
							this.Dispatcher.BeginInvoke(new Action(delegate()
							{
								if (onSetDeviceConfig != null)
								{
									onSetDeviceConfig(false);
								}
							}), new object[0]);
							return;
						}
						// Topics are sent only for MQTT hardware; the other branches have no 016
						// command.
						string mqttTopicCmd = string.Format("*{0},016,{1},{2}#", this.Password, config.MqttPublishTopic, config.MqttSubscribeTopic);
						data = Encoding.ASCII.GetBytes(mqttTopicCmd);
						written = this.TM_WriteDeviceData(206, 805306368, data);
						if (!written)
						{
							this.IsSaving = false;
							this.Dispatcher.BeginInvoke(new Action(delegate()
							{
								if (onSetDeviceConfig != null)
								{
									onSetDeviceConfig(false);
								}
							}), new object[0]);
							return;
						}
					}
					else
					{
						// Default layout: the IPv4 flag from config.IP, then address and port,
						// with no credentials.
						string serverCmd = string.Format("*{0},015,{1},{2},{3}#", new object[]
						{
							this.Password,
							Regex.IsMatch(config.IP, "^((2[0-4]\\d|25[0-5]|[01]?\\d\\d?)\\.){3}(2[0-4]\\d|25[0-5]|[01]?\\d\\d?)$") ? 0 : 1,
							config.IP,
							config.Port
						});
						data = Encoding.ASCII.GetBytes(serverCmd);
						written = this.TM_WriteDeviceData(206, 805306368, data);
						if (!written)
						{
							this.IsSaving = false;
							this.Dispatcher.BeginInvoke(new Action(delegate()
							{
								if (onSetDeviceConfig != null)
								{
									onSetDeviceConfig(false);
								}
							}), new object[0]);
							return;
						}
					}
					data = Encoding.ASCII.GetBytes(string.Format("*{0},018,{1}#", this.Password, config.Interval));
					written = this.TM_WriteDeviceData(206, 805306368, data);
					if (!written)
					{
						this.IsSaving = false;
						this.Dispatcher.BeginInvoke(new Action(delegate()
						{
							if (onSetDeviceConfig != null)
							{
								onSetDeviceConfig(false);
							}
						}), new object[0]);
						return;
					}
					data = Encoding.ASCII.GetBytes(string.Format("*{0},019,{1}#", this.Password, config.ProtocolType));
					written = this.TM_WriteDeviceData(206, 805306368, data);
					if (!written)
					{
						this.IsSaving = false;
						this.Dispatcher.BeginInvoke(new Action(delegate()
						{
							if (onSetDeviceConfig != null)
							{
								onSetDeviceConfig(false);
							}
						}), new object[0]);
						return;
					}
					// Only element 0 of the light and vibration alarm lists is sent, so each list
					// must hold at least one entry. The vibration command carries just its H
					// value.
					data = Encoding.ASCII.GetBytes(string.Format("*{0},022,{1},{2}#", this.Password, config.LightAlarmList[0].H, config.LightAlarmList[0].L));
					written = this.TM_WriteDeviceData(206, 805306368, data);
					if (!written)
					{
						this.IsSaving = false;
						this.Dispatcher.BeginInvoke(new Action(delegate()
						{
							if (onSetDeviceConfig != null)
							{
								onSetDeviceConfig(false);
							}
						}), new object[0]);
						return;
					}
					data = Encoding.ASCII.GetBytes(string.Format("*{0},023,{1}#", this.Password, config.VibrationAlarmlist[0].H));
					written = this.TM_WriteDeviceData(206, 805306368, data);
					if (!written)
					{
						this.IsSaving = false;
						this.Dispatcher.BeginInvoke(new Action(delegate()
						{
							if (onSetDeviceConfig != null)
							{
								onSetDeviceConfig(false);
							}
						}), new object[0]);
						return;
					}
					// Any non-zero offset switches IsOpenCalibration on, and the change is written
					// into the caller's config object. Zero offsets leave the flag as the caller
					// set it, so this code never turns it off.
					if (config.TemperatureCalibration != 0.0 || config.HumidityCalibration != 0.0)
					{
						config.IsOpenCalibration = true;
					}
					// Offsets of zero or more get a leading plus sign, and negatives keep their
					// own minus: 1.5 is sent as +1.5, 0 as +0 and -0.3 as -0.3. ToString formats
					// with the task thread's current culture.
					data = Encoding.ASCII.GetBytes(string.Format("*{0},050,{1},{2},{3}#", new object[]
					{
						this.Password,
						config.IsOpenCalibration ? 1 : 0,
						!(config.TemperatureCalibration >= 0.0) ? config.TemperatureCalibration.ToString() : ("+" + config.TemperatureCalibration.ToString()),
						!(config.HumidityCalibration >= 0.0) ? config.HumidityCalibration.ToString() : ("+" + config.HumidityCalibration.ToString())
					}));
					written = this.TM_WriteDeviceData(206, 805306368, data);
					if (!written)
					{
						this.IsSaving = false;
						this.Dispatcher.BeginInvoke(new Action(delegate()
						{
							if (onSetDeviceConfig != null)
							{
								onSetDeviceConfig(false);
							}
						}), new object[0]);
						return;
					}
					// Only TT19EX and TT19SE send the second temperature channel: 052 for its
					// calibration, with the same plus-sign rule and the same rule that a non-zero
					// offset turns on its flag, and 054 for its alarm limits and interval, taken
					// from element 0 of TemperatureAlarmList1.
					if (this._Device.DType == DeviceType.TT19EX || this._Device.DType == DeviceType.TT19SE)
					{
						if (config.TemperatureCalibration1 != 0.0)
						{
							config.IsOpenCalibration1 = true;
						}
						data = Encoding.ASCII.GetBytes(string.Format("*{0},052,{1},{2}#", this.Password, config.IsOpenCalibration1 ? 1 : 0, !(config.TemperatureCalibration1 >= 0.0) ? config.TemperatureCalibration1.ToString() : ("+" + config.TemperatureCalibration1.ToString())));
						written = this.TM_WriteDeviceData(206, 805306368, data);
						if (!written)
						{
							this.IsSaving = false;
							this.Dispatcher.BeginInvoke(new Action(delegate()
							{
								if (onSetDeviceConfig != null)
								{
									onSetDeviceConfig(false);
								}
							}), new object[0]);
							return;
						}
						data = Encoding.ASCII.GetBytes(string.Format("*{0},054,{1},{2},{3}#", new object[]
						{
							this.Password,
							config.TemperatureAlarmList1[0].H,
							config.TemperatureAlarmList1[0].L,
							config.AlarmInterval1
						}));
						written = this.TM_WriteDeviceData(206, 805306368, data);
						if (!written)
						{
							this.IsSaving = false;
							this.Dispatcher.BeginInvoke(new Action(delegate()
							{
								if (onSetDeviceConfig != null)
								{
									onSetDeviceConfig(false);
								}
							}), new object[0]);
							return;
						}
					}
					// The flight setting is sent as an enable flag of 1 or 0, followed by the
					// InFlight and OutFlight values unchanged.
					data = Encoding.ASCII.GetBytes(string.Format("*{0},060,{1},{2},{3}#", new object[]
					{
						this.Password,
						config.IsEnableFlight ? 1 : 0,
						config.InFlight,
						config.OutFlight
					}));
					written = this.TM_WriteDeviceData(206, 805306368, data);
					if (!written)
					{
						this.IsSaving = false;
						this.Dispatcher.BeginInvoke(new Action(delegate()
						{
							if (onSetDeviceConfig != null)
							{
								onSetDeviceConfig(false);
							}
						}), new object[0]);
						return;
					}
					data = Encoding.ASCII.GetBytes(string.Format("*{0},070,{1}#", this.Password, config.MultiplePackagesCount));
					written = this.TM_WriteDeviceData(206, 805306368, data);
					if (!written)
					{
						this.IsSaving = false;
						this.Dispatcher.BeginInvoke(new Action(delegate()
						{
							if (onSetDeviceConfig != null)
							{
								onSetDeviceConfig(false);
							}
						}), new object[0]);
						return;
					}
					data = Encoding.ASCII.GetBytes(string.Format("*{0},201,{1}#", this.Password, config.GpsOpenTime));
					written = this.TM_WriteDeviceData(206, 805306368, data);
					if (!written)
					{
						this.IsSaving = false;
						this.Dispatcher.BeginInvoke(new Action(delegate()
						{
							if (onSetDeviceConfig != null)
							{
								onSetDeviceConfig(false);
							}
						}), new object[0]);
						return;
					}
					// After all writes succeed, the settings are read back. isSucceed is true when
					// that read returns a config; the read-back values are not compared with
					// config.
					if (!this.GetDeviceConfig(delegate(DeviceConfig newconfig)
					{
						// IsSaving is cleared only inside this read-back callback, so a new save
						// cannot start until the read has finished.
						bool isSucceed = newconfig != null;
						this.IsSaving = false;
						this.Dispatcher.BeginInvoke(new Action(delegate()
						{
							if (onSetDeviceConfig != null)
							{
								onSetDeviceConfig(isSucceed);
							}
						}), new object[0]);
					}))
					{
						// When GetDeviceConfig returns false, this branch reports failure and
						// clears IsSaving without waiting for the read-back callback.
						this.IsSaving = false;
						this.Dispatcher.BeginInvoke(new Action(delegate()
						{
							if (onSetDeviceConfig != null)
							{
								onSetDeviceConfig(false);
							}
						}), new object[0]);
					}
					// Both the success path and the read-back path leave through this return, so
					// the code after the catch runs only after an exception has been logged.
					return;
				}
				catch (Exception ex)
				{
					// Any exception is logged here and then falls through to report false. This
					// includes an empty alarm list, a short Extend string or a null string
					// property.
					LogHelper.WriteLog(LogFile.Error, base.GetType().ToString() + " SetDeviceConfig_TT19 => " + ex.Message);
				}
				this.IsSaving = false;
				this.Dispatcher.BeginInvoke(new Action(delegate()
				{
					if (onSetDeviceConfig != null)
					{
						onSetDeviceConfig(false);
					}
				}), new object[0]);
			}).Start();
			return true;
		}

		/// <summary>
		/// Uses the same guard pattern as the save, with IsReading: returns false if a read is
		/// running, otherwise true at once. It later delivers either a filled DeviceConfig or null
		/// through onGetDeviceConfig on the UI dispatcher.
		/// </summary>
		public bool GetDeviceConfig_TT18_4G_T(Action<DeviceConfig> onGetDeviceConfig)
		{
			if (this.IsReading)
			{
				return false;
			}
			this.IsReading = true;
			new Task(delegate()
			{
				this.SetCultureLanguage();
				try
				{
					// Fields the device does not return, or that fail to parse, keep whatever
					// value this new DeviceConfig built from _Device already holds.
					DeviceConfig config = new DeviceConfig(this._Device);
					byte[] buffer = null;
					// Each read gets a fresh buffer, so bytes left from the previous response
					// cannot mix into the next one. Sizes differ per setting: 50, 64 or 100 bytes.
					// The whole buffer is decoded, trailing zero bytes included, before
					// GetCmdPackage splits it into fields.
					buffer = new byte[50];
					// A failed required read stops the whole method with a null result. Only the
					// 015 and 016 reads further down may fail without stopping it.
					if (!this.TM_ReadDeviceData(236, BytesUtil.ToInt(BytesUtil.FromHexString("03000005")), ref buffer))
					{
						this.IsReading = false;
						this.Dispatcher.BeginInvoke(new Action(delegate()
						{
							if (onGetDeviceConfig != null)
							{
								onGetDeviceConfig(null);
							}
						}), new object[0]);
						return;
					}
					string[] cmdPackage = this.GetCmdPackage(Encoding.ASCII.GetString(buffer, 0, buffer.Length));
					// Field 0 is skipped throughout and values start at index 1. Most responses
					// are used only when they have exactly the expected field count.
					if (cmdPackage != null && cmdPackage.Length == 2)
					{
						try
						{
							// Parse failures are swallowed per setting, so one bad field leaves
							// its default and the read carries on.
							config.WorkingMode = Convert.ToInt32(cmdPackage[1]);
						}
						catch (Exception)
						{
						}
					}
					buffer = new byte[50];
					if (!this.TM_ReadDeviceData(236, BytesUtil.ToInt(BytesUtil.FromHexString("03000006")), ref buffer))
					{
						this.IsReading = false;
						this.Dispatcher.BeginInvoke(new Action(delegate()
						{
							if (onGetDeviceConfig != null)
							{
								onGetDeviceConfig(null);
							}
						}), new object[0]);
						return;
					}
					cmdPackage = this.GetCmdPackage(Encoding.ASCII.GetString(buffer, 0, buffer.Length));
					if (cmdPackage != null && cmdPackage.Length == 7)
					{
						try
						{
							// Each field goes through Convert.ToInt32, which drops leading zeros,
							// so "03" becomes "3". The parts are joined as year/month/day h:m:s
							// with 2000 added to the year, parsed by Convert.ToDateTime under the
							// current culture, and passed to DateTimeUtil.GetUTCTimestamp.
							config.DeviceDateTime = DateTimeUtil.GetUTCTimestamp(Convert.ToDateTime((2000 + Convert.ToInt32(cmdPackage[1])).ToString() + "/" + Convert.ToInt32(cmdPackage[2]).ToString() + "/" + Convert.ToInt32(cmdPackage[3]).ToString() + " " + Convert.ToInt32(cmdPackage[4]).ToString() + ":" + Convert.ToInt32(cmdPackage[5]).ToString() + ":" + Convert.ToInt32(cmdPackage[6]).ToString()));
						}
						catch (Exception)
						{
						}
					}
					buffer = new byte[50];
					if (!this.TM_ReadDeviceData(236, BytesUtil.ToInt(BytesUtil.FromHexString("03000008")), ref buffer))
					{
						this.IsReading = false;
						this.Dispatcher.BeginInvoke(new Action(delegate()
						{
							if (onGetDeviceConfig != null)
							{
								onGetDeviceConfig(null);
							}
						}), new object[0]);
						return;
					}
					cmdPackage = this.GetCmdPackage(Encoding.ASCII.GetString(buffer, 0, buffer.Length));
					if (cmdPackage != null && cmdPackage.Length == 8)
					{
						try
						{
							// The two flags sit at fields 2 and 3, which match indices 1 and 2 of
							// the string the save path sends. Extend keeps all seven fields
							// joined, so a later save can write back the positions it does not
							// edit.
							config.IsOpenACK = ((cmdPackage[2] == "1") ? true : false);
							config.IsOpenButtonShutdown = ((cmdPackage[3] == "1") ? true : false);
							config.Extend = cmdPackage[1] + cmdPackage[2] + cmdPackage[3] + cmdPackage[4] + cmdPackage[5] + cmdPackage[6] + cmdPackage[7];
						}
						catch (Exception)
						{
						}
					}
					buffer = new byte[64];
					if (!this.TM_ReadDeviceData(236, BytesUtil.ToInt(BytesUtil.FromHexString("03000012")), ref buffer))
					{
						this.IsReading = false;
						this.Dispatcher.BeginInvoke(new Action(delegate()
						{
							if (onGetDeviceConfig != null)
							{
								onGetDeviceConfig(null);
							}
						}), new object[0]);
						return;
					}
					// The APN response needs exactly four fields: the type and auth type are
					// parsed as integers, and the APN text is taken as is.
					cmdPackage = this.GetCmdPackage(Encoding.ASCII.GetString(buffer, 0, buffer.Length));
					if (cmdPackage != null && cmdPackage.Length == 4)
					{
						try
						{
							config.APNType = Convert.ToInt32(cmdPackage[1]);
							config.APNAuthType = Convert.ToInt32(cmdPackage[2]);
							config.APN = cmdPackage[3];
						}
						catch (Exception)
						{
						}
					}
					buffer = new byte[100];
					if (!this.TM_ReadDeviceData(236, BytesUtil.ToInt(BytesUtil.FromHexString("03000013")), ref buffer))
					{
						this.IsReading = false;
						this.Dispatcher.BeginInvoke(new Action(delegate()
						{
							if (onGetDeviceConfig != null)
							{
								onGetDeviceConfig(null);
							}
						}), new object[0]);
						return;
					}
					// The 013 response gives the APN name and password as plain strings, used only
					// when there are exactly three fields.
					cmdPackage = this.GetCmdPackage(Encoding.ASCII.GetString(buffer, 0, buffer.Length));
					if (cmdPackage != null && cmdPackage.Length == 3)
					{
						try
						{
							config.APNName = cmdPackage[1];
							config.APNPassword = cmdPackage[2];
						}
						catch (Exception)
						{
						}
					}
					buffer = new byte[50];
					if (!this.TM_ReadDeviceData(236, BytesUtil.ToInt(BytesUtil.FromHexString("03000014")), ref buffer))
					{
						this.IsReading = false;
						this.Dispatcher.BeginInvoke(new Action(delegate()
						{
							if (onGetDeviceConfig != null)
							{
								onGetDeviceConfig(null);
							}
						}), new object[0]);
						return;
					}
					cmdPackage = this.GetCmdPackage(Encoding.ASCII.GetString(buffer, 0, buffer.Length));
					if (cmdPackage != null && cmdPackage.Length == 4)
					{
						try
						{
							config.IsEnableDns = ((cmdPackage[1] == "1") ? true : false);
							config.DNS1 = cmdPackage[2];
							config.DNS2 = cmdPackage[3];
						}
						catch (Exception)
						{
						}
					}
					// The server fields are reset before the optional 015 read. A failed or short
					// response then leaves empty strings and port 0 instead of the constructor
					// values. HttpUrl is not reset here.
					config.IP = "";
					config.Port = 0;
					config.MqttUserName = "";
					config.MqttPassword = "";
					config.MqttPublishTopic = "";
					config.MqttSubscribeTopic = "";
					buffer = new byte[100];
					// Unlike the reads above, a failure here does not stop the method. The layout
					// is chosen from Hardware exactly as on the save path, and field 1, the IPv4
					// flag, is ignored.
					if (this.TM_ReadDeviceData(236, BytesUtil.ToInt(BytesUtil.FromHexString("03000015")), ref buffer))
					{
						cmdPackage = this.GetCmdPackage(Encoding.ASCII.GetString(buffer, 0, buffer.Length));
						if (cmdPackage != null)
						{
							try
							{
								if (config.Hardware.ToUpper().Contains("HTTP"))
								{
									// The check is at least four fields rather than exactly four,
									// so extra trailing fields are tolerated.
									if (cmdPackage.Length >= 4)
									{
										config.HttpUrl = cmdPackage[2];
										config.Port = Convert.ToInt32(cmdPackage[3]);
									}
								}
								else if (config.Hardware.ToUpper().Contains("MQTT"))
								{
									if (cmdPackage.Length >= 6)
									{
										config.IP = cmdPackage[2];
										config.Port = Convert.ToInt32(cmdPackage[3]);
										config.MqttUserName = cmdPackage[4];
										config.MqttPassword = cmdPackage[5];
									}
								}
								else if (cmdPackage.Length >= 4)
								{
									config.IP = cmdPackage[2];
									config.Port = Convert.ToInt32(cmdPackage[3]);
								}
							}
							catch (Exception)
							{
							}
						}
					}
					// Topics are read only for MQTT hardware. As with 015, a failed read is
					// ignored and leaves the empty strings set above.
					if (config.Hardware.ToUpper().Contains("MQTT"))
					{
						buffer = new byte[100];
						if (this.TM_ReadDeviceData(236, BytesUtil.ToInt(BytesUtil.FromHexString("03000016")), ref buffer))
						{
							cmdPackage = this.GetCmdPackage(Encoding.ASCII.GetString(buffer, 0, buffer.Length));
							if (cmdPackage != null && cmdPackage.Length >= 3)
							{
								try
								{
									config.MqttPublishTopic = cmdPackage[1];
									config.MqttSubscribeTopic = cmdPackage[2];
								}
								catch (Exception)
								{
								}
							}
						}
					}
					buffer = new byte[50];
					if (!this.TM_ReadDeviceData(236, BytesUtil.ToInt(BytesUtil.FromHexString("03000018")), ref buffer))
					{
						this.IsReading = false;
						this.Dispatcher.BeginInvoke(new Action(delegate()
						{
							if (onGetDeviceConfig != null)
							{
								onGetDeviceConfig(null);
							}
						}), new object[0]);
						return;
					}
					cmdPackage = this.GetCmdPackage(Encoding.ASCII.GetString(buffer, 0, buffer.Length));
					if (cmdPackage != null && cmdPackage.Length == 2)
					{
						try
						{
							config.Interval = Convert.ToInt32(cmdPackage[1]);
						}
						catch (Exception)
						{
						}
					}
					buffer = new byte[50];
					if (!this.TM_ReadDeviceData(236, BytesUtil.ToInt(BytesUtil.FromHexString("03000019")), ref buffer))
					{
						this.IsReading = false;
						this.Dispatcher.BeginInvoke(new Action(delegate()
						{
							if (onGetDeviceConfig != null)
							{
								onGetDeviceConfig(null);
							}
						}), new object[0]);
						return;
					}
					cmdPackage = this.GetCmdPackage(Encoding.ASCII.GetString(buffer, 0, buffer.Length));
					if (cmdPackage != null && cmdPackage.Length == 2)
					{
						try
						{
							config.ProtocolType = Convert.ToInt32(cmdPackage[1]);
						}
						catch (Exception)
						{
						}
					}
					buffer = new byte[50];
					if (!this.TM_ReadDeviceData(236, BytesUtil.ToInt(BytesUtil.FromHexString("03000050")), ref buffer))
					{
						this.IsReading = false;
						this.Dispatcher.BeginInvoke(new Action(delegate()
						{
							if (onGetDeviceConfig != null)
							{
								onGetDeviceConfig(null);
							}
						}), new object[0]);
						return;
					}
					cmdPackage = this.GetCmdPackage(Encoding.ASCII.GetString(buffer, 0, buffer.Length));
					if (cmdPackage != null && cmdPackage.Length == 4)
					{
						try
						{
							config.IsOpenCalibration = ((cmdPackage[1].Trim() == "1") ? true : false);
							string temp = cmdPackage[2].Trim();
							if (temp.Substring(0, 1) == "-")
							{
								config.TemperatureCalibration = temp.Substring(1, temp.Length - 2).ToDouble() * -1.0;
							}
							else
							{
								config.TemperatureCalibration = temp.Substring(1, temp.Length - 2).ToDouble();
							}
						}
						catch (Exception)
						{
							// Parse errors for this setting are logged together with the raw
							// buffer, unlike most of the earlier settings.
							LogHelper.WriteLog(LogFile.Error, "ERROR 050 =>" + Encoding.ASCII.GetString(buffer, 0, buffer.Length));
						}
					}
					buffer = new byte[50];
					if (!this.TM_ReadDeviceData(236, BytesUtil.ToInt(BytesUtil.FromHexString("03000060")), ref buffer))
					{
						this.IsReading = false;
						this.Dispatcher.BeginInvoke(new Action(delegate()
						{
							if (onGetDeviceConfig != null)
							{
								onGetDeviceConfig(null);
							}
						}), new object[0]);
						return;
					}
					cmdPackage = this.GetCmdPackage(Encoding.ASCII.GetString(buffer, 0, buffer.Length));
					if (cmdPackage != null && cmdPackage.Length == 4)
					{
						try
						{
							// The flight flag is true only for the exact text "1". If InFlight or
							// OutFlight fails to convert, the error is logged with the raw
							// response and the remaining fields keep their defaults.
							config.IsEnableFlight = ((cmdPackage[1] == "1") ? true : false);
							config.InFlight = Convert.ToInt32(cmdPackage[2]);
							config.OutFlight = Convert.ToInt32(cmdPackage[3]);
						}
						catch (Exception)
						{
							LogHelper.WriteLog(LogFile.Error, "ERROR 060 =>" + Encoding.ASCII.GetString(buffer, 0, buffer.Length));
						}
					}
					// On success the caller receives a Clone of config, not the instance built
					// here.
					this.IsReading = false;
					this.Dispatcher.BeginInvoke(new Action(delegate()
					{
						if (onGetDeviceConfig != null)
						{
							onGetDeviceConfig((DeviceConfig)config.Clone());
						}
					}), new object[0]);
				}
				catch (Exception ex)
				{
					// Unexpected exceptions are logged under the name GetDeviceConfig_TT18 and
					// reported as null, with IsReading cleared before the callback is queued.
					LogHelper.WriteLog(LogFile.Error, base.GetType().ToString() + " GetDeviceConfig_TT18 => " + ex.Message);
					this.IsReading = false;
					this.Dispatcher.BeginInvoke(new Action(delegate()
					{
						if (onGetDeviceConfig != null)
						{
							onGetDeviceConfig(null);
						}
					}), new object[0]);
				}
			}).Start();
			return true;
		}
	}
}
