/*
 * Describes a full device configuration: it inherits the identity fields of Device and adds alarm
 * thresholds, power, network, MQTT, Wi-Fi, calibration and flight settings. The parameterless
 * constructor leaves every property at its type default. The constructor taking a Device copies
 * that device's identity and then applies a fixed set of defaults, so only that constructor yields
 * non-null alarm lists.
 */
using System;
using System.Collections.Generic;

namespace UsbConfig.Model
{
    public class DeviceConfig : Device
    {
        public string Password { get; set; }
        /// <summary>
        /// The Device constructor gives each of the four temperature and humidity lists a single
        /// default range.
        /// </summary>
        public List<AlarmSetting> TemperatureAlarmList0 { get; set; }
        public List<AlarmSetting> TemperatureAlarmList1 { get; set; }
        public List<AlarmSetting> HumidityAlarmList0 { get; set; }
        public List<AlarmSetting> HumidityAlarmList1 { get; set; }
        /// <summary>
        /// Neither constructor assigns the light, vibration and CO2 lists, so they stay null until
        /// a caller sets them.
        /// </summary>
        public List<AlarmSetting> LightAlarmList { get; set; }
        public List<AlarmSetting> VibrationAlarmlist { get; set; }
        public List<AlarmSetting> CO2Alarmlist { get; set; }
        /// <summary>
        /// The constructor sets AlarmInterval alongside the 0 lists and AlarmInterval1 alongside
        /// the 1 lists, both to 1.
        /// </summary>
        public int AlarmInterval { get; set; }
        public int AlarmInterval1 { get; set; }
        public int BuzzeringTime { get; set; }
        public double LowVoltage { get; set; }
        public int LowVoltageInterval { get; set; }
        public int WorkingMode { get; set; }
        public long DeviceDateTime { get; set; }
        public string Extend { get; set; }
        public bool IsOpenACK { get; set; }
        public bool IsOpenButtonShutdown { get; set; }
        public int NetworkType { get; set; }
        public int APNType { get; set; }
        public int APNAuthType { get; set; }
        public string APN { get; set; }
        public string APNName { get; set; }
        public string APNPassword { get; set; }
        public bool IsEnableDns { get; set; }
        public string DNS1 { get; set; }
        public string DNS2 { get; set; }
        public string IP { get; set; }
        public int Port { get; set; }
        public string HttpUrl { get; set; }
        /// <summary>
        /// Neither constructor assigns the MQTT fields, Extend, TcpUdp or the static IP address
        /// fields, so they stay null or zero.
        /// </summary>
        public string MqttPublishTopic { get; set; }
        public string MqttSubscribeTopic { get; set; }
        public string MqttUserName { get; set; }
        public string MqttPassword { get; set; }
        public int Interval { get; set; }
        public int ProtocolType { get; set; }
        public int TcpUdp { get; set; }
        public string WiFi { get; set; }
        public string WiFiPassword { get; set; }
        public int DHCPIPType { get; set; }
        public string IPAddress { get; set; }
        public string SubnetMask { get; set; }
        public string GatewayAddress { get; set; }
        public Boolean IsOpenCalibration { get; set; }
        public double TemperatureCalibration { get; set; }
        public double HumidityCalibration { get; set; }
        public Boolean IsOpenCalibration1 { get; set; }
        public double TemperatureCalibration1 { get; set; }
        public double HumidityCalibration1 { get; set; }
        public bool IsEnableFlight { get; set; }
        public int InFlight { get; set; }
        public int OutFlight { get; set; }
        public bool SleepMode { get; set; }
        public int GpsOpenTime { get; set; }
        public int RebootTime { get; set; }
        public int TemperatureUnit { get; set; }
        public int MultiplePackagesCount { get; set; }
        /// <summary>
        /// Not assigned in either constructor, so it is null until set.
        /// </summary>
        public string[] IdRange { get; set; }

        /// <summary>
        /// Leaves the Device fields and every property unset, so strings and lists are null,
        /// numbers are zero and flags are false.
        /// </summary>
        public DeviceConfig()
        {
        }
        /// <summary>
        /// A null device skips the identity copy but still applies all defaults below, leaving ID,
        /// IMEI and the other identity fields at their type defaults.
        /// </summary>
        public DeviceConfig(Device device)
        {
            if (device != null)
            {
                ID = device.ID;
                DType = device.DType;
                Hardware = device.Hardware;
                FirmwareVersion = device.FirmwareVersion;
                CCID = device.CCID;
                IMEI = device.IMEI;
            }

            Password = "000000";
            // Temperature defaults to the range -40 to 125 and humidity to 0 to 100, each as one
            // enabled AlarmSetting.
            TemperatureAlarmList0 = new List<AlarmSetting>() { new AlarmSetting() { L = -40, H = 125 } };
            HumidityAlarmList0 = new List<AlarmSetting>() { new AlarmSetting() { L = 0, H = 100 } };
            AlarmInterval = 1;

            TemperatureAlarmList1 = new List<AlarmSetting>() { new AlarmSetting() { L = -40, H = 125 } };
            HumidityAlarmList1 = new List<AlarmSetting>() { new AlarmSetting() { L = 0, H = 100 } };
            AlarmInterval1 = 1;

            BuzzeringTime = 65535;
            LowVoltage = 360;
            LowVoltageInterval = 60;
            WorkingMode = 0;
            // Read from the local clock once, at construction, so a config kept for a while
            // carries the time it was built rather than the time it is used.
            DeviceDateTime = DateTimeUtil.GetTimestamp(DateTime.Now);
            IsOpenACK = true;
            IsOpenButtonShutdown = true;
            NetworkType = 6;
            APNType = 0;
            APNAuthType = 0;
            // APN defaults to the string "0", whereas APNName, APNPassword and the other text
            // settings default to empty.
            APN = "0";
            APNName = "";
            APNPassword = "";
            IsEnableDns = false;
            // DNS addresses default to the all-zero IPv4 address rather than to empty strings.
            DNS1 = "0.0.0.0";
            DNS2 = "0.0.0.0";
            IP = "";
            Port = 0;
            HttpUrl = "";
            Interval = 0;
            ProtocolType = 1;
            WiFi = "";
            WiFiPassword = "";
            DHCPIPType = 0;
            IsOpenCalibration = false;
            TemperatureCalibration = 0;
            HumidityCalibration = 0;
            IsOpenCalibration1 = false;
            TemperatureCalibration1 = 0;
            HumidityCalibration1 = 0;
            IsEnableFlight = false;
            InFlight = 0;
            OutFlight = 0;
            SleepMode = false;
            GpsOpenTime = 0;
            RebootTime = 1440;
            TemperatureUnit = 0;
            MultiplePackagesCount = 1;
        }
    }
}
