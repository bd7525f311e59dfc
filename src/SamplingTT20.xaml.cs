/*
 * Runs a sixteen-step production check on a USB-attached device, started either by the button or
 * automatically when a USB device arrives. Test checks the five threshold text boxes on the UI
 * thread, then a background task runs the steps in a fixed order. Each step either asks the
 * operator with a Yes/No box or polls the device through Read, which wraps the SCSI.dll read call
 * and parses the "*CMD,...#" reply with GetCmdPackage. Every step updates its icon through the
 * Dispatcher and stores a result in IsPasses, and the first failure ends the run through StopTest.
 * StopTest shows the message, appends a CSV row per IMEI when one was read, clears IsRunning and
 * re-enables the button; IsRunning is the shared flag that also makes the polling loops quit
 * early.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Management;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace UsbConfig;

public partial class SamplingTT20 : Window
{
	/// <summary>
	/// Default identifiers passed to FindDevice by the overloads that take no vendor and product
	/// arguments.
	/// </summary>
	public const string vendor = "Belrovel";

	public const string product = "DataLogger";

	/// <summary>
	/// Shared by the UI thread, the USB event thread and the test task. It is set under runLock
	/// when a run starts and cleared by StopTest or a second button click, which makes Read and
	/// ReadIMEI leave their loops.
	/// </summary>
	public bool IsRunning = false;
	private readonly object runLock = new object();

	/// <summary>
	/// Sixteen slots, one per step in test order. Each holds "True" or "False", optionally followed
	/// by "|setting|measured", and a slot stays null when its step never ran.
	/// </summary>
	public string[] IsPasses { get; set; }

	/// <summary>
	/// Cleared at the start of every Test so that ReadIMEI only stops on a value read during this
	/// run; StopTest writes a log only when it is non-blank.
	/// </summary>
	public string IMEI { get; set; } = string.Empty;

	private USBWatcher usbWatcher = new USBWatcher();

	/// <summary>
	/// Starts five seconds in the past so the very first insertion passes the five-second debounce
	/// in USBEventHandler.
	/// </summary>
	private DateTime LastIn = DateTime.Now.AddSeconds(-5.0);

	public SamplingTT20()
	{
		InitializeComponent();
		// The title shows the entry assembly's version, formatted by GetVersion.
		Title = string.Format("TT20 生产检测工具 V{0}", GetVersion());
		// The same handler receives both arrival and removal events and tells them apart by the
		// WMI event class name.
		usbWatcher.AddUSBEventWatcher(USBEventHandler, USBEventHandler, new TimeSpan(0, 0, 3));
	}

	/// <summary>
	/// Runs on the WMI event thread, so every UI change goes through the Dispatcher, including the
	/// call to Test, which reads text boxes.
	/// </summary>
	private void USBEventHandler(object sender, EventArrivedEventArgs e)
	{
		bool startTest = false;
		if (e.NewEvent.ClassPath.ClassName == "__InstanceCreationEvent")
		{
			// Insertions within five seconds of the last accepted one are dropped. If one is
			// accepted at t=0, an event at t=3 is ignored and one at t=6 is accepted; LastIn only
			// moves on accepted events.
			if ((DateTime.Now - LastIn).TotalSeconds < 5.0)
			{
				return;
			}
			LastIn = DateTime.Now;
			base.Dispatcher.BeginInvoke((Action)delegate
			{
				Title = "检测到新USB设备插入";
			});
			// The check and set happen under the same lock as the button handler, so an insertion
			// during a running test, or racing a click, does not start a second run.
			lock (runLock)
			{
				if (!IsRunning)
				{
					startTest = true;
					IsRunning = true;
				}
			}
		}
		else if (e.NewEvent.ClassPath.ClassName == "__InstanceDeletionEvent")
		{
			base.Dispatcher.BeginInvoke((Action)delegate
			{
				Title = "检测到USB设备拔出";
			});
		}
		if (startTest)
		{
			IsRunning = true;
			base.Dispatcher.BeginInvoke((Action)delegate
			{
				btnCheck.Content = "正在检测...";
				btnCheck.IsEnabled = false;
				Test();
			});
		}
	}

	/// <summary>
	/// Native device entry points; strings are marshalled as UTF-16 and the calls use the C calling
	/// convention.
	/// </summary>
	[DllImport("SCSI.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
	private static extern IntPtr FindDevice(string ven, string product, string ver);

	[DllImport("SCSI.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
	private static extern bool SendHWriteData(IntPtr hDrive, byte cmd_id, byte[] pData, int nLength, int nStartAddr);

	[DllImport("SCSI.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
	private static extern bool SendHReadData(IntPtr hDrive, byte cmd_id, byte[] pData, int nLength, int nStartAddr);

	[DllImport("kernel32", SetLastError = true)]
	private static extern bool CloseHandle(IntPtr hObject);

	[DllImport("msvcrt.dll")]
	private static extern IntPtr memcpy(IntPtr dest, IntPtr src, long size);

	/// <summary>
	/// Opens the device by the default vendor and product and fills the caller's buffer in place
	/// with bytes.Length bytes from the given command and address. It then closes the handle; a
	/// non-positive handle or any exception yields false.
	/// </summary>
	public bool TM_ReadDeviceData(byte cmd, int addr, ref byte[] bytes)
	{
		try
		{
			IntPtr handle = FindDevice(vendor, product, null);
			// A handle of zero or below is treated as "no device found".
			if (handle.ToInt32() > 0)
			{
				bool result = SendHReadData(handle, cmd, bytes, bytes.Length, addr);
				CloseHandle(handle);
				return result;
			}
		}
		catch (Exception)
		{
		}
		return false;
	}

	/// <summary>
	/// Same as the first read overload, but the caller supplies the vendor and product.
	/// </summary>
	public bool TM_ReadDeviceData(string deviceVendor, string deviceProduct, byte cmd, int addr, ref byte[] bytes)
	{
		try
		{
			IntPtr handle = FindDevice(deviceVendor, deviceProduct, null);
			if (handle.ToInt32() > 0)
			{
				bool result = SendHReadData(handle, cmd, bytes, bytes.Length, addr);
				CloseHandle(handle);
				return result;
			}
		}
		catch (Exception)
		{
		}
		return false;
	}

	/// <summary>
	/// Writes the whole buffer to the given command and address under the default vendor and
	/// product, using the same open, send, close sequence. It returns false when no device is found
	/// or a call throws.
	/// </summary>
	public bool TM_WriteDeviceData(byte cmd, int addr, byte[] bytes)
	{
		try
		{
			IntPtr handle = FindDevice(vendor, product, null);
			if (handle.ToInt32() > 0)
			{
				bool result = SendHWriteData(handle, cmd, bytes, bytes.Length, addr);
				CloseHandle(handle);
				return result;
			}
		}
		catch (Exception)
		{
		}
		return false;
	}

	/// <summary>
	/// Write variant that takes an explicit vendor and product.
	/// </summary>
	public bool TM_WriteDeviceData(string deviceVendor, string deviceProduct, byte cmd, int addr, byte[] bytes)
	{
		try
		{
			IntPtr handle = FindDevice(deviceVendor, deviceProduct, null);
			if (handle.ToInt32() > 0)
			{
				bool result = SendHWriteData(handle, cmd, bytes, bytes.Length, addr);
				CloseHandle(handle);
				return result;
			}
		}
		catch (Exception)
		{
		}
		return false;
	}

	/// <summary>
	/// Extracts the comma-separated fields between "*CMD," and the first "#". For "*CMD,X,OK,25#",
	/// start is 0 and end is 12, and the body "*CMD,X,OK,25" loses its prefix and splits into
	/// ["X","OK","25"], so field 1 is the status and field 2 the value.
	/// </summary>
	public string[] GetCmdPackage(string cmd)
	{
		try
		{
			int start = cmd.IndexOf("*CMD,");
			int end = cmd.IndexOf("#");
			// A missing marker, or a "#" that comes before "*CMD,", gives null; a null input
			// throws inside the try and also ends as null.
			if (start == -1 || end == -1 || start > end)
			{
				return null;
			}
			string body = cmd.Substring(start, end - start);
			return body.Substring("*CMD,".Length).Split(new char[1] { ',' });
		}
		catch (Exception)
		{
		}
		return null;
	}

	/// <summary>
	/// Polls the device once a second. An OK answer returns true and hands back the fields, while
	/// FAIL returns false at once; cmdPackage is left untouched whenever it returns false.
	/// </summary>
	public bool Read(byte cmd, int addr, ref string[] cmdPackage)
	{
		int retry = 0;
		bool success = false;
		// Clearing IsRunning from another thread ends the polling and yields false.
		while (IsRunning)
		{
			if (retry >= 20)
			{
				break;
			}
			// Each attempt uses a fresh 50-byte buffer, and the whole buffer, trailing bytes
			// included, is decoded as ASCII before parsing.
			byte[] buffer = new byte[50];
			if (TM_ReadDeviceData(cmd, addr, ref buffer))
			{
				string[] package = GetCmdPackage(Encoding.ASCII.GetString(buffer, 0, buffer.Length));
				if (package != null && package.Length >= 2)
				{
					if (package[1].ToUpper() == "OK")
					{
						success = true;
						cmdPackage = package;
						break;
					}
					if (package[1].ToUpper() == "FAIL")
					{
						break;
					}
					// An ING status makes it wait a second and poll again without counting toward
					// the 20-attempt limit. The loop therefore lasts as long as the device keeps
					// answering ING and IsRunning stays set.
					if (package[1].ToUpper() == "ING")
					{
						Thread.Sleep(1000);
						continue;
					}
				}
			}
			// A failed read, an unparsable reply or any other status counts as one of the 20
			// attempts, so these alone end the loop after about 20 seconds.
			retry++;
			Thread.Sleep(1000);
		}
		return success;
	}

	/// <summary>
	/// Polls up to 60 times, a second apart, and stores the first usable second field as IMEI. It
	/// returns with IMEI still empty when no usable value arrived or IsRunning was cleared.
	/// </summary>
	public void ReadIMEI()
	{
		int retry = 0;
		while (IsRunning)
		{
			if (retry >= 60)
			{
				break;
			}
			byte[] buffer = new byte[50];
			if (TM_ReadDeviceData(236, BytesUtil.ToInt(BytesUtil.FromHexString("03000030")), ref buffer))
			{
				string[] cmdPackage = GetCmdPackage(Encoding.ASCII.GetString(buffer, 0, buffer.Length));
				// A blank value, or one made of fifteen zeros, is not accepted, and polling
				// continues.
				if (cmdPackage != null && cmdPackage.Length >= 2 && !string.IsNullOrWhiteSpace(cmdPackage[1].ToUpper()) && !(cmdPackage[1].ToUpper() == "000000000000000"))
				{
					IMEI = cmdPackage[1].ToUpper();
				}
			}
			if (!string.IsNullOrWhiteSpace(IMEI))
			{
				break;
			}
			retry++;
			Thread.Sleep(1000);
		}
	}

	/// <summary>
	/// Must be called on the UI thread because it reads the text boxes before starting the
	/// background task. Each invalid or empty box stops the run through StopTest with its own
	/// message, which clears IsRunning and restores the button.
	/// </summary>
	public void Test()
	{
		IsPasses = new string[16];
		IMEI = string.Empty;
		double setting_t = 20.0;
		double setting_t1 = 20.0;
		try
		{
			if (string.IsNullOrEmpty(txtTemp.Text.Trim()))
			{
				StopTest(status: false, "请设置内置传感器温度");
				return;
			}
			// Temperatures are parsed as doubles, but the signal, light and GPS settings below go
			// through Convert.ToInt32, so a decimal such as "40.5" in those boxes is rejected as a
			// setting error.
			setting_t = Convert.ToDouble(txtTemp.Text.Trim());
		}
		catch (Exception)
		{
			StopTest(status: false, "内置传感器温度设置有误！");
			return;
		}
		try
		{
			if (string.IsNullOrEmpty(txtTemp1.Text.Trim()))
			{
				StopTest(status: false, "请设置外置传感器温度");
				return;
			}
			setting_t1 = Convert.ToDouble(txtTemp1.Text.Trim());
		}
		catch (Exception)
		{
			StopTest(status: false, "外置传感器温度设置有误！");
			return;
		}
		double setting_rssi = 40.0;
		try
		{
			if (string.IsNullOrEmpty(txtRssi.Text.Trim()))
			{
				StopTest(status: false, "请设置4G信号值！");
				return;
			}
			setting_rssi = Convert.ToInt32(txtRssi.Text.Trim());
		}
		catch (Exception)
		{
			StopTest(status: false, "4G 信号值设置有误！");
			return;
		}
		double setting_light = 0.0;
		try
		{
			if (string.IsNullOrEmpty(txtLight.Text.Trim()))
			{
				StopTest(status: false, "请设置光感值！");
				return;
			}
			setting_light = Convert.ToInt32(txtLight.Text.Trim());
		}
		catch (Exception)
		{
			StopTest(status: false, "光感值设置有误！");
			return;
		}
		double setting_gpstime = 0.0;
		try
		{
			if (string.IsNullOrEmpty(txtGps.Text.Trim()))
			{
				StopTest(status: false, "请设置gps搜星时间！");
				return;
			}
			setting_gpstime = Convert.ToInt32(txtGps.Text.Trim());
		}
		catch (Exception)
		{
			StopTest(status: false, "gps搜星时间设置有误！");
			return;
		}
		// Passing true with an empty message clears the previous run's message.
		ShowErrMsg(isOK: true, "");
		Task task = new Task((Action)delegate
		{
			base.Dispatcher.BeginInvoke((Action)delegate
			{
				img_01.Source = new BitmapImage(new Uri("/Resources/Images/Waiting.png", UriKind.Relative));
				img_02.Source = new BitmapImage(new Uri("/Resources/Images/Waiting.png", UriKind.Relative));
				img_03.Source = new BitmapImage(new Uri("/Resources/Images/Waiting.png", UriKind.Relative));
				img_04.Source = new BitmapImage(new Uri("/Resources/Images/Waiting.png", UriKind.Relative));
				img_05.Source = new BitmapImage(new Uri("/Resources/Images/Waiting.png", UriKind.Relative));
				img_06.Source = new BitmapImage(new Uri("/Resources/Images/Waiting.png", UriKind.Relative));
				img_07.Source = new BitmapImage(new Uri("/Resources/Images/Waiting.png", UriKind.Relative));
				img_08.Source = new BitmapImage(new Uri("/Resources/Images/Waiting.png", UriKind.Relative));
				img_09.Source = new BitmapImage(new Uri("/Resources/Images/Waiting.png", UriKind.Relative));
				img_10.Source = new BitmapImage(new Uri("/Resources/Images/Waiting.png", UriKind.Relative));
				img_11.Source = new BitmapImage(new Uri("/Resources/Images/Waiting.png", UriKind.Relative));
				img_12.Source = new BitmapImage(new Uri("/Resources/Images/Waiting.png", UriKind.Relative));
				img_13.Source = new BitmapImage(new Uri("/Resources/Images/Waiting.png", UriKind.Relative));
				img_14.Source = new BitmapImage(new Uri("/Resources/Images/Waiting.png", UriKind.Relative));
				img_15.Source = new BitmapImage(new Uri("/Resources/Images/Waiting.png", UriKind.Relative));
				img_16.Source = new BitmapImage(new Uri("/Resources/Images/Waiting.png", UriKind.Relative));
			}).Wait();
			bool passed = true;
			string[] cmdPackage = null;
			string model = "";
			byte[] buffer = new byte[50];
			// The model is read once with no retry. When this read fails, model stays empty and
			// the internal and external temperature steps are both shown as Right without running.
			if (TM_ReadDeviceData(236, BytesUtil.ToInt(BytesUtil.FromHexString("03000911")), ref buffer))
			{
				string modelInfo = Encoding.ASCII.GetString(buffer);
				// A model string holding both "TT20" and "Single" is a TT20SI, and one whose first
				// part is "TT20SE" (as GetDeviceInfo names it) a TT20SE. Otherwise the internal
				// temperature step is not run: its icon shows Right and IsPasses[5] stays null.
				if (modelInfo.Contains("TT20") && modelInfo.Contains("Single"))
				{
					model = "TT20SI";
				}
				string[] modelPackage = GetCmdPackage(modelInfo);
				// The second field is uppercased and cut at the first underscore, so a value such
				// as "tt20se_v1" becomes "TT20SE". This check runs after the one above, so it wins
				// when both match.
				if (modelPackage != null && modelPackage.Length > 1 && modelPackage[1].ToUpper().Split('_')[0] == "TT20SE")
				{
					model = "TT20SE";
				}
			}
			base.Dispatcher.BeginInvoke((Action)delegate
			{
				img_01.Source = new BitmapImage(new Uri("/Resources/Images/Running.png", UriKind.Relative));
			});
			// The worker thread blocks on this box until the operator answers; the LCD and power
			// questions do the same.
			if (MessageBox.Show("请确认LED是否正常？", "请确认", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
			{
				base.Dispatcher.BeginInvoke((Action)delegate
				{
					BitmapImage image = new BitmapImage(new Uri("/Resources/Images/Right.png", UriKind.Relative));
					img_01.Source = image;
				});
			}
			else
			{
				passed = false;
				base.Dispatcher.BeginInvoke((Action)delegate
				{
					BitmapImage image = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
					img_01.Source = image;
				});
			}
			// From here on each step follows one pattern: Running icon, check, Right or Error
			// icon, store the result in its slot, and stop with the step's message on failure, so
			// later slots stay null.
			IsPasses[0] = passed.ToString() ?? "";
			if (!passed)
			{
				StopTest(status: false, "LED检测不合格！");
				return;
			}
			base.Dispatcher.BeginInvoke((Action)delegate
			{
				img_02.Source = new BitmapImage(new Uri("/Resources/Images/Running.png", UriKind.Relative));
			});
			if (MessageBox.Show("请确认LCD是否正常？", "请确认", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
			{
				base.Dispatcher.BeginInvoke((Action)delegate
				{
					BitmapImage image = new BitmapImage(new Uri("/Resources/Images/Right.png", UriKind.Relative));
					img_02.Source = image;
				});
			}
			else
			{
				passed = false;
				base.Dispatcher.BeginInvoke((Action)delegate
				{
					BitmapImage image = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
					img_02.Source = image;
				});
			}
			IsPasses[1] = passed.ToString() ?? "";
			if (!passed)
			{
				StopTest(status: false, "LCD检测不合格！");
				return;
			}
			base.Dispatcher.BeginInvoke((Action)delegate
			{
				img_03.Source = new BitmapImage(new Uri("/Resources/Images/Running.png", UriKind.Relative));
			});
			// Device steps differ only by address; each passes when Read gets an OK status within
			// its retry budget.
			if (Read(236, BytesUtil.ToInt(BytesUtil.FromHexString("03000810")), ref cmdPackage))
			{
				base.Dispatcher.BeginInvoke((Action)delegate
				{
					BitmapImage image = new BitmapImage(new Uri("/Resources/Images/Right.png", UriKind.Relative));
					img_03.Source = image;
				});
			}
			else
			{
				passed = false;
				base.Dispatcher.BeginInvoke((Action)delegate
				{
					BitmapImage image = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
					img_03.Source = image;
				});
			}
			IsPasses[2] = passed.ToString() ?? "";
			if (!passed)
			{
				StopTest(status: false, "晶体检测不合格！");
				return;
			}
			base.Dispatcher.BeginInvoke((Action)delegate
			{
				img_04.Source = new BitmapImage(new Uri("/Resources/Images/Running.png", UriKind.Relative));
			});
			if (Read(236, BytesUtil.ToInt(BytesUtil.FromHexString("03000811")), ref cmdPackage))
			{
				base.Dispatcher.BeginInvoke((Action)delegate
				{
					BitmapImage image = new BitmapImage(new Uri("/Resources/Images/Right.png", UriKind.Relative));
					img_04.Source = image;
				});
			}
			else
			{
				passed = false;
				base.Dispatcher.BeginInvoke((Action)delegate
				{
					BitmapImage image = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
					img_04.Source = image;
				});
			}
			IsPasses[3] = passed.ToString() ?? "";
			if (!passed)
			{
				StopTest(status: false, "Flash检测不合格！");
				return;
			}
			base.Dispatcher.BeginInvoke((Action)delegate
			{
				img_05.Source = new BitmapImage(new Uri("/Resources/Images/Running.png", UriKind.Relative));
			});
			if (Read(236, BytesUtil.ToInt(BytesUtil.FromHexString("03000812")), ref cmdPackage))
			{
				base.Dispatcher.BeginInvoke((Action)delegate
				{
					BitmapImage image = new BitmapImage(new Uri("/Resources/Images/Right.png", UriKind.Relative));
					img_05.Source = image;
				});
			}
			else
			{
				passed = false;
				base.Dispatcher.BeginInvoke((Action)delegate
				{
					BitmapImage image = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
					img_05.Source = image;
				});
			}
			IsPasses[4] = passed.ToString() ?? "";
			if (!passed)
			{
				StopTest(status: false, "USB检测不合格！");
				return;
			}
			// Only TT20SI and TT20SE models measure the internal sensor; TT20SE also measures the
			// external one below.
			if (model == "TT20SI" || model == "TT20SE")
			{
				base.Dispatcher.BeginInvoke((Action)delegate
				{
					img_06.Source = new BitmapImage(new Uri("/Resources/Images/Running.png", UriKind.Relative));
				});
				double innerTemp = double.NaN;
				if (Read(236, BytesUtil.ToInt(BytesUtil.FromHexString("03000813")), ref cmdPackage))
				{
					try
					{
						// Field 2 is the reading with any "C" removed, so "21.5C" becomes 21.5. A
						// missing field 2 or a failed conversion lands in the catch and fails the
						// step.
						innerTemp = cmdPackage[2].Replace("C", "").ToDouble();
						// Passes within two degrees either way: with a setting of 20, a reading of
						// 22.0 passes and 22.1 fails.
						if (Math.Abs(innerTemp - setting_t) <= 2.0)
						{
							base.Dispatcher.BeginInvoke((Action)delegate
							{
								BitmapImage image = new BitmapImage(new Uri("/Resources/Images/Right.png", UriKind.Relative));
								img_06.Source = image;
							});
						}
						else
						{
							passed = false;
							base.Dispatcher.BeginInvoke((Action)delegate
							{
								BitmapImage image = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
								img_06.Source = image;
							});
						}
					}
					catch (Exception)
					{
						passed = false;
						base.Dispatcher.BeginInvoke((Action)delegate
						{
							BitmapImage image = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
							img_06.Source = image;
						});
					}
				}
				else
				{
					passed = false;
					base.Dispatcher.BeginInvoke((Action)delegate
					{
						BitmapImage image = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
						img_06.Source = image;
					});
				}
				// The slot records setting and reading, e.g. "True|20°C|21.5°C"; when no reading
				// was parsed, the reading prints as the NaN text.
				IsPasses[5] = $"{passed}|{setting_t}°C|{innerTemp}°C";
				if (!passed)
				{
					StopTest(status: false, "内置温度检测不合格！");
					return;
				}
			}
			else
			{
				base.Dispatcher.BeginInvoke((Action)delegate
				{
					BitmapImage image = new BitmapImage(new Uri("/Resources/Images/Right.png", UriKind.Relative));
					img_06.Source = image;
				});
			}
			if (model == "TT20SE")
			{
				base.Dispatcher.BeginInvoke((Action)delegate
				{
					img_07.Source = new BitmapImage(new Uri("/Resources/Images/Running.png", UriKind.Relative));
				});
				double outerTemp = double.NaN;
				if (Read(236, BytesUtil.ToInt(BytesUtil.FromHexString("03000815")), ref cmdPackage))
				{
					try
					{
						outerTemp = cmdPackage[2].Replace("C", "").ToDouble();
						// The external reading uses the same two-degree window against the second
						// temperature setting.
						if (Math.Abs(outerTemp - setting_t1) <= 2.0)
						{
							base.Dispatcher.BeginInvoke((Action)delegate
							{
								BitmapImage image = new BitmapImage(new Uri("/Resources/Images/Right.png", UriKind.Relative));
								img_07.Source = image;
							});
						}
						else
						{
							passed = false;
							base.Dispatcher.BeginInvoke((Action)delegate
							{
								BitmapImage image = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
								img_07.Source = image;
							});
						}
					}
					catch (Exception)
					{
						passed = false;
						base.Dispatcher.BeginInvoke((Action)delegate
						{
							BitmapImage image = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
							img_07.Source = image;
						});
					}
				}
				else
				{
					passed = false;
					base.Dispatcher.BeginInvoke((Action)delegate
					{
						BitmapImage image = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
						img_07.Source = image;
					});
				}
				IsPasses[6] = $"{passed}|{setting_t1}°C|{outerTemp}°C";
				if (!passed)
				{
					StopTest(status: false, "外置温度检测不合格！");
					return;
				}
			}
			else
			{
				base.Dispatcher.BeginInvoke((Action)delegate
				{
					BitmapImage image = new BitmapImage(new Uri("/Resources/Images/Right.png", UriKind.Relative));
					img_07.Source = image;
				});
			}
			base.Dispatcher.BeginInvoke((Action)delegate
			{
				img_08.Source = new BitmapImage(new Uri("/Resources/Images/Running.png", UriKind.Relative));
			});
			if (Read(236, BytesUtil.ToInt(BytesUtil.FromHexString("03000816")), ref cmdPackage))
			{
				base.Dispatcher.BeginInvoke((Action)delegate
				{
					BitmapImage image = new BitmapImage(new Uri("/Resources/Images/Right.png", UriKind.Relative));
					img_08.Source = image;
				});
			}
			else
			{
				passed = false;
				base.Dispatcher.BeginInvoke((Action)delegate
				{
					BitmapImage image = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
					img_08.Source = image;
				});
			}
			IsPasses[7] = passed.ToString() ?? "";
			if (!passed)
			{
				StopTest(status: false, "电压检测不合格！");
				return;
			}
			base.Dispatcher.BeginInvoke((Action)delegate
			{
				img_09.Source = new BitmapImage(new Uri("/Resources/Images/Running.png", UriKind.Relative));
			});
			double lux = double.NaN;
			if (Read(236, BytesUtil.ToInt(BytesUtil.FromHexString("03000817")), ref cmdPackage))
			{
				try
				{
					lux = cmdPackage[2].Replace("C", "").ToDouble();
					// The reading must be at least 50 and within 100 of the setting. With a
					// setting of 300, readings from 200 to 400 pass; with a setting of 0, only 50
					// to 100 pass.
					if (lux >= 50.0 && Math.Abs(lux - setting_light) <= 100.0)
					{
						base.Dispatcher.BeginInvoke((Action)delegate
						{
							BitmapImage image = new BitmapImage(new Uri("/Resources/Images/Right.png", UriKind.Relative));
							img_09.Source = image;
						});
					}
					else
					{
						passed = false;
						base.Dispatcher.BeginInvoke((Action)delegate
						{
							BitmapImage image = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
							img_09.Source = image;
						});
					}
				}
				catch (Exception)
				{
					passed = false;
					base.Dispatcher.BeginInvoke((Action)delegate
					{
						BitmapImage image = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
						img_09.Source = image;
					});
				}
			}
			else
			{
				passed = false;
				base.Dispatcher.BeginInvoke((Action)delegate
				{
					BitmapImage image = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
					img_09.Source = image;
				});
			}
			IsPasses[8] = $"{passed}|{setting_light}lux|{lux}lux";
			if (!passed)
			{
				StopTest(status: false, "光感检测不合格！");
				return;
			}
			base.Dispatcher.BeginInvoke((Action)delegate
			{
				img_10.Source = new BitmapImage(new Uri("/Resources/Images/Running.png", UriKind.Relative));
			});
			if (Read(236, BytesUtil.ToInt(BytesUtil.FromHexString("03000818")), ref cmdPackage))
			{
				base.Dispatcher.BeginInvoke((Action)delegate
				{
					BitmapImage image = new BitmapImage(new Uri("/Resources/Images/Right.png", UriKind.Relative));
					img_10.Source = image;
				});
			}
			else
			{
				passed = false;
				base.Dispatcher.BeginInvoke((Action)delegate
				{
					BitmapImage image = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
					img_10.Source = image;
				});
			}
			IsPasses[9] = passed.ToString() ?? "";
			if (!passed)
			{
				StopTest(status: false, "震动检测不合格！");
				return;
			}
			base.Dispatcher.BeginInvoke((Action)delegate
			{
				img_11.Source = new BitmapImage(new Uri("/Resources/Images/Running.png", UriKind.Relative));
			});
			if (Read(236, BytesUtil.ToInt(BytesUtil.FromHexString("03000819")), ref cmdPackage))
			{
				base.Dispatcher.BeginInvoke((Action)delegate
				{
					BitmapImage image = new BitmapImage(new Uri("/Resources/Images/Right.png", UriKind.Relative));
					img_11.Source = image;
				});
			}
			else
			{
				passed = false;
				base.Dispatcher.BeginInvoke((Action)delegate
				{
					BitmapImage image = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
					img_11.Source = image;
				});
			}
			IsPasses[10] = passed.ToString() ?? "";
			if (!passed)
			{
				StopTest(status: false, "开机键检测不合格！");
				return;
			}
			base.Dispatcher.BeginInvoke((Action)delegate
			{
				img_12.Source = new BitmapImage(new Uri("/Resources/Images/Running.png", UriKind.Relative));
			});
			if (Read(236, BytesUtil.ToInt(BytesUtil.FromHexString("03000820")), ref cmdPackage))
			{
				base.Dispatcher.BeginInvoke((Action)delegate
				{
					BitmapImage image = new BitmapImage(new Uri("/Resources/Images/Right.png", UriKind.Relative));
					img_12.Source = image;
				});
			}
			else
			{
				passed = false;
				base.Dispatcher.BeginInvoke((Action)delegate
				{
					BitmapImage image = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
					img_12.Source = image;
				});
			}
			IsPasses[11] = passed.ToString() ?? "";
			if (!passed)
			{
				StopTest(status: false, "关机键检测不合格！");
				return;
			}
			base.Dispatcher.BeginInvoke((Action)delegate
			{
				img_13.Source = new BitmapImage(new Uri("/Resources/Images/Running.png", UriKind.Relative));
			});
			if (Read(236, BytesUtil.ToInt(BytesUtil.FromHexString("03000821")), ref cmdPackage))
			{
				base.Dispatcher.BeginInvoke((Action)delegate
				{
					BitmapImage image = new BitmapImage(new Uri("/Resources/Images/Right.png", UriKind.Relative));
					img_13.Source = image;
				});
			}
			else
			{
				passed = false;
				base.Dispatcher.BeginInvoke((Action)delegate
				{
					BitmapImage image = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
					img_13.Source = image;
				});
			}
			IsPasses[12] = passed.ToString() ?? "";
			if (!passed)
			{
				StopTest(status: false, "WIFI检测不合格！");
				return;
			}
			base.Dispatcher.BeginInvoke((Action)delegate
			{
				img_14.Source = new BitmapImage(new Uri("/Resources/Images/Running.png", UriKind.Relative));
			});
			double gpsTime = double.NaN;
			if (Read(236, BytesUtil.ToInt(BytesUtil.FromHexString("03000822")), ref cmdPackage))
			{
				try
				{
					// The reported time passes when it is at or below the setting: a setting of 60
					// accepts 60 and rejects 61.
					gpsTime = cmdPackage[2].ToDouble();
					if (gpsTime <= setting_gpstime)
					{
						base.Dispatcher.BeginInvoke((Action)delegate
						{
							BitmapImage image = new BitmapImage(new Uri("/Resources/Images/Right.png", UriKind.Relative));
							img_14.Source = image;
						});
					}
					else
					{
						passed = false;
						base.Dispatcher.BeginInvoke((Action)delegate
						{
							BitmapImage image = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
							img_14.Source = image;
						});
					}
				}
				catch (Exception)
				{
					passed = false;
					base.Dispatcher.BeginInvoke((Action)delegate
					{
						BitmapImage image = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
						img_14.Source = image;
					});
				}
			}
			else
			{
				passed = false;
				base.Dispatcher.BeginInvoke((Action)delegate
				{
					BitmapImage image = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
					img_14.Source = image;
				});
			}
			IsPasses[13] = passed.ToString() + $"|{setting_gpstime}秒|{gpsTime}秒";
			if (!passed)
			{
				StopTest(status: false, "GPS检测不合格！");
				return;
			}
			base.Dispatcher.BeginInvoke((Action)delegate
			{
				img_15.Source = new BitmapImage(new Uri("/Resources/Images/Running.png", UriKind.Relative));
			});
			// The IMEI is read just before the signal step, and without one the run stops here.
			// Because StopTest logs only when IMEI is set, a run that stops before this point
			// writes no CSV row.
			ReadIMEI();
			if (string.IsNullOrWhiteSpace(IMEI))
			{
				StopTest(status: false, "无法获取设备IMEI!");
				return;
			}
			double rssi = double.NaN;
			if (Read(236, BytesUtil.ToInt(BytesUtil.FromHexString("03000823")), ref cmdPackage))
			{
				try
				{
					rssi = cmdPackage[2].ToDouble();
					// The signal value must reach the setting: with 40 set, 40 passes and 39
					// fails.
					if (rssi >= setting_rssi)
					{
						base.Dispatcher.BeginInvoke((Action)delegate
						{
							BitmapImage image = new BitmapImage(new Uri("/Resources/Images/Right.png", UriKind.Relative));
							img_15.Source = image;
						});
					}
					else
					{
						passed = false;
						base.Dispatcher.BeginInvoke((Action)delegate
						{
							BitmapImage image = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
							img_15.Source = image;
						});
					}
				}
				catch (Exception)
				{
					passed = false;
					base.Dispatcher.BeginInvoke((Action)delegate
					{
						BitmapImage image = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
						img_15.Source = image;
					});
				}
			}
			else
			{
				passed = false;
				base.Dispatcher.BeginInvoke((Action)delegate
				{
					BitmapImage image = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
					img_15.Source = image;
				});
			}
			IsPasses[14] = passed.ToString() + $"|{setting_rssi}|{rssi}";
			if (!passed)
			{
				StopTest(status: false, "4G检测不合格！");
				return;
			}
			base.Dispatcher.BeginInvoke((Action)delegate
			{
				img_16.Source = new BitmapImage(new Uri("/Resources/Images/Running.png", UriKind.Relative));
			});
			if (MessageBox.Show("请确认功耗是否正常？", "请确认", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
			{
				base.Dispatcher.BeginInvoke((Action)delegate
				{
					BitmapImage image = new BitmapImage(new Uri("/Resources/Images/Right.png", UriKind.Relative));
					img_16.Source = image;
				});
			}
			else
			{
				passed = false;
				base.Dispatcher.BeginInvoke((Action)delegate
				{
					BitmapImage image = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
					img_16.Source = image;
				});
			}
			IsPasses[15] = passed.ToString() ?? "";
			if (!passed)
			{
				StopTest(status: false, "功耗检测不合格！");
			}
			else if (passed)
			{
				StopTest(status: true, "检测通过！");
			}
			else
			{
				StopTest(status: false, "检测不合格！");
			}
		});
		task.Start();
	}

	/// <summary>
	/// Called from both the UI thread and the test task. The message is shown only when non-blank,
	/// and the log write is tried only once an IMEI is known. Any exception from the write is
	/// swallowed, so the button is always restored.
	/// </summary>
	public void StopTest(bool status, string errMsg)
	{
		if (!string.IsNullOrWhiteSpace(errMsg))
		{
			ShowErrMsg(status, errMsg);
		}
		if (!string.IsNullOrWhiteSpace(IMEI))
		{
			try
			{
				SaveLog(IMEI, IsPasses, status, errMsg);
			}
			catch (Exception)
			{
			}
		}
		// Clearing the flag here also lets the next USB insertion start a run automatically.
		IsRunning = false;
		base.Dispatcher.BeginInvoke((Action)delegate
		{
			btnCheck.Content = "开始检测";
			btnCheck.IsEnabled = true;
		});
	}

	/// <summary>
	/// The label is red for failures and green-yellow for success; an empty message with isOK true
	/// just clears it.
	/// </summary>
	public void ShowErrMsg(bool isOK, string errMsg)
	{
		base.Dispatcher.BeginInvoke((Action)delegate
		{
			labErrMsg.Foreground = new SolidColorBrush(Colors.Red);
			if (isOK)
			{
				labErrMsg.Foreground = new SolidColorBrush(Colors.GreenYellow);
			}
			labErrMsg.Content = errMsg;
		});
	}

	/// <summary>
	/// Works as a toggle under runLock. A click while running clears IsRunning, which ends the
	/// polling loops, and a click while idle marks the run as started before calling Test.
	/// </summary>
	private void btnCheck_Click(object sender, RoutedEventArgs e)
	{
		lock (runLock)
		{
			if (IsRunning)
			{
				IsRunning = false;
				btnCheck.Content = "开始检测";
				return;
			}
			IsRunning = true;
		}
		btnCheck.Content = "正在检测...";
		btnCheck.IsEnabled = false;
		Test();
	}

	/// <summary>
	/// Appends one row per finished run to a CSV named after the IMEI, in a folder under the
	/// current working directory. It does nothing unless the IMEI is non-blank and exactly sixteen
	/// results are supplied.
	/// </summary>
	public void SaveLog(string imei, string[] isPasses, bool isOK, string errMsg)
	{
		if (string.IsNullOrWhiteSpace(imei))
		{
			return;
		}
		if (isPasses == null || isPasses.Length != 16)
		{
			return;
		}
		// Locks on the window instance so two writers never append to the same file at once.
		lock (this)
		{
			if (!Directory.Exists(Directory.GetCurrentDirectory() + "\\检测记录\\"))
			{
				Directory.CreateDirectory(Directory.GetCurrentDirectory() + "\\检测记录\\");
			}
			string path = Directory.GetCurrentDirectory() + "\\检测记录\\" + imei + ".csv";
			// The header is written only when the file is new, so repeat runs of the same device
			// add rows under one header.
			if (!File.Exists(path))
			{
				string header = "IMEI,LED,LCD,晶体,Flash,USB,内置温度,外置温度,电压,光感,震动,开机键,关机键,WiFi,GPS,4G,功耗,操作电脑名,操作时间(电脑当前时间),是否通过,说明";
				using StreamWriter headerWriter = new StreamWriter(path, append: true, Encoding.UTF8);
				headerWriter.Write(header + "\n");
			}
			// The first column takes the IMEI property with an "IMEI:" prefix, followed by the
			// sixteen formatted results in slot order to match the header.
			string line = "IMEI:" + IMEI + "," + GetIsPasses(isPasses[0]) + "," + GetIsPasses(isPasses[1]) + "," + GetIsPasses(isPasses[2]) + "," + GetIsPasses(isPasses[3]) + "," + GetIsPasses(isPasses[4]) + "," + GetIsPasses(isPasses[5]) + "," + GetIsPasses(isPasses[6]) + "," + GetIsPasses(isPasses[7]) + "," + GetIsPasses(isPasses[8]) + "," + GetIsPasses(isPasses[9]) + "," + GetIsPasses(isPasses[10]) + "," + GetIsPasses(isPasses[11]) + "," + GetIsPasses(isPasses[12]) + "," + GetIsPasses(isPasses[13]) + "," + GetIsPasses(isPasses[14]) + "," + GetIsPasses(isPasses[15]) + ",";
			line = line + Environment.MachineName + ",";
			// The timestamp is the local time followed by the time zone text from DateTimeUtil.
			line = line + DateTimeUtil.ToString(DateTime.Now) + " " + DateTimeUtil.GetTimeZone() + ",";
			line = line + (isOK ? "是" : "否") + ",";
			line += errMsg;
			using StreamWriter lineWriter = new StreamWriter(path, append: true, Encoding.UTF8);
			lineWriter.Write(line + "\n");
		}
	}

	/// <summary>
	/// Turns a slot such as "True|20°C|21.5°C" into "是|环境数值:20°C|测量数值:21.5°C". A null or blank
	/// slot, such as a skipped step, becomes an empty cell.
	/// </summary>
	private string GetIsPasses(string pass)
	{
		if (string.IsNullOrWhiteSpace(pass))
		{
			return "";
		}
		// Commas are swapped for semicolons so a value cannot split the CSV row.
		pass = pass.Replace(",", ";");
		string[] parts = pass.Split(new char[1] { '|' });
		if (parts == null || parts.Length == 0)
		{
			return "";
		}
		string result = "";
		if (parts.Length != 0)
		{
			// Convert.ToBoolean accepts "True" or "False" in any case, which matches what
			// bool.ToString produced when the slot was filled.
			result += (Convert.ToBoolean(parts[0]) ? "是" : "否");
		}
		if (parts.Length > 1)
		{
			result = result + "|环境数值:" + parts[1];
		}
		if (parts.Length > 2)
		{
			result = result + "|测量数值:" + parts[2];
		}
		return result;
	}

	private void Window_Closing(object sender, CancelEventArgs e)
	{
		// Stops the WMI watcher so no USB events reach the closing window.
		usbWatcher.RemoveUSBEventWatcher();
	}

	public string GetVersion()
	{
		// Returns the first three parts of the entry assembly version, e.g. "1.2.3".
		return Assembly.GetEntryAssembly().GetName().Version.ToString(3);
	}
}
