/*
 * Checks the model classes by their effects alone. It covers how alarm limits compare, which
 * identity and defaults a new DeviceConfig takes from a Device (or from null), that Clone gives an
 * independent copy, and that a filled-in config survives a full XmlSerializer write and read. The
 * tests share no state, so they can run in any order.
 */
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using UsbConfig.Model;
using Xunit;

namespace UsbConfig.Tests
{
    public class ModelTests
    {
        [Fact]
        public void AlarmSettingsCompareOnlyTheirLimits()
        {
            AlarmSetting alarm = new AlarmSetting(-20, 30);

            // IsEnable differs here but IsSame still holds, so only the two limits count.
            Assert.True(alarm.IsSame(new AlarmSetting(-20, 30) { IsEnable = false }));
            // A half-unit gap in the upper limit is enough to differ, so limits are not rounded to
            // whole numbers.
            Assert.False(alarm.IsSame(new AlarmSetting(-20, 30.5)));
            Assert.False(alarm.IsSame(new AlarmSetting(-19, 30)));
            // A null argument must give false rather than throw.
            Assert.False(alarm.IsSame(null));
        }

        [Fact]
        public void ConfigOfADeviceTakesItsIdentityAndTheDefaults()
        {
            Device device = new Device { ID = "190124030000001", DType = DeviceType.TT19EX, Hardware = "TT19C_A_B_V2.0", FirmwareVersion = "2.0", CCID = "8986", IMEI = "8612" };

            DeviceConfig config = new DeviceConfig(device);

            Assert.Equal("190124030000001", config.ID);
            Assert.Equal(DeviceType.TT19EX, config.DType);
            Assert.Equal("8612", config.IMEI);
            Assert.Equal("000000", config.Password);
            Assert.True(config.TemperatureAlarmList0[0].IsSame(new AlarmSetting(-40, 125)));
            Assert.Equal(65535, config.BuzzeringTime);
            // Light alarms have no default list, unlike the temperature and humidity lists.
            Assert.Null(config.LightAlarmList);

            // A null device is accepted: the type falls back to Unknown and the defaults, such as
            // a RebootTime of 1440, are still filled in.
            DeviceConfig unknown = new DeviceConfig(null);
            Assert.Equal(DeviceType.Unknown, unknown.DType);
            Assert.Equal(1440, unknown.RebootTime);
        }

        [Fact]
        public void CloneIsADeviceConfigOfItsOwn()
        {
            DeviceConfig config = new DeviceConfig(new Device { ID = "A", DType = DeviceType.TT20 }) { Interval = 15 };

            DeviceConfig copy = (DeviceConfig)config.Clone();
            // The original is changed after cloning, so the copy keeping 15 shows the two do not
            // share state.
            config.Interval = 30;

            Assert.NotSame(config, copy);
            Assert.Equal(15, copy.Interval);
            Assert.Equal(DeviceType.TT20, copy.DType);
        }

        [Fact]
        public void TemplateRoundTripsThroughXml()
        {
            XmlSerializer serializer = new XmlSerializer(typeof(DeviceConfig));
            DeviceConfig config = new DeviceConfig(new Device { ID = "190124030000001", DType = DeviceType.WF503C })
            {
                IdRange = new[] { "19012403", "0000001", "0000100" },
                LightAlarmList = new List<AlarmSetting> { new AlarmSetting(10, 64000) },
                ProtocolType = 2,
                HttpUrl = "http://example.test/up",
            };

            StringWriter writer = new StringWriter();
            serializer.Serialize(writer, config);
            DeviceConfig read = (DeviceConfig)serializer.Deserialize(new StringReader(writer.ToString()));

            Assert.Equal(DeviceType.WF503C, read.DType);
            Assert.Equal("190124030000001", read.ID);
            Assert.Equal(config.IdRange, read.IdRange);
            Assert.True(read.LightAlarmList[0].IsSame(new AlarmSetting(10, 64000)));
            // HumidityAlarmList1 is never set above, so this checks that a default list also comes
            // back from XML.
            Assert.True(read.HumidityAlarmList1[0].IsSame(new AlarmSetting(0, 100)));
            Assert.Equal(2, read.ProtocolType);
            Assert.Equal("http://example.test/up", read.HttpUrl);
            // The clock value set by the constructor must come back exactly after the XML trip.
            Assert.Equal(config.DeviceDateTime, read.DeviceDateTime);
        }
    }
}
