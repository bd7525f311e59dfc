/*
 * Checks the helper classes: hex text to bytes and a big-endian int, number parsing that ignores
 * culture, conversion of the device clock between UTC timestamps and local time, and log appending
 * into one file per kind and day.
 */
using System;
using System.Globalization;
using System.IO;
using System.Threading;
using Xunit;

namespace UsbConfig.Tests
{
    public class UtilTests
    {
        [Fact]
        public void DeviceAddressTextBecomesBigEndianInt()
        {
            // "03000911" gives the bytes 03 00 09 11, read with the most significant first to give
            // 0x03000911.
            Assert.Equal(0x03000911, BytesUtil.ToInt(BytesUtil.FromHexString("03000911")));
            // Lower case letters and a space between bytes are accepted.
            Assert.Equal(new byte[] { 0x0A, 0xFF }, BytesUtil.FromHexString("0a ff"));
        }

        /// <summary>
        /// Seven digits leave an unpaired nibble, and 'G' is not hex, so each must give null.
        /// </summary>
        [Theory]
        [InlineData("0300091")]
        [InlineData("03G0")]
        public void MalformedHexTextGivesNull(string text)
        {
            Assert.Null(BytesUtil.FromHexString(text));
        }

        [Fact]
        public void ToDoubleReadsAPointWhateverTheCulture()
        {
            CultureInfo before = Thread.CurrentThread.CurrentCulture;
            try
            {
                // German formatting uses a comma as the decimal mark, so parsing by the current
                // culture would misread "-1.5". The finally block restores the culture so other
                // tests are not affected.
                Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
                Assert.Equal(-1.5, "-1.5".ToDouble());
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = before;
            }
        }

        [Fact]
        public void DeviceClockReadInUtcIsShownAsLocalTime()
        {
            DateTime utc = new DateTime(2024, 7, 1, 12, 30, 15, DateTimeKind.Utc);
            long timestamp = DateTimeUtil.GetUTCTimestamp(utc);

            Assert.Equal(utc.ToLocalTime(), DateTimeUtil.GetDateTime(timestamp));
            Assert.Equal(timestamp, DateTimeUtil.GetTimestamp(DateTimeUtil.GetDateTime(timestamp)));
            // The time is written with a colon before a four-digit fraction of a second.
            Assert.Equal("2024/07/01 12:30:15:0000", DateTimeUtil.ToString(new DateTime(2024, 7, 1, 12, 30, 15)));
        }

        [Fact]
        public void WriteLogAppendsToTheDaysFileOfItsKind()
        {
            // Code-page encodings are registered before any log is written.
            System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
            // A unique folder keeps parallel or repeated runs from sharing one log file.
            string folder = "LogTest" + Guid.NewGuid().ToString("N");
            LogHelper.LogPath = folder + "\\";
            string file = LogHelper.LogPath + LogFile.Error + "_" + DateTime.Now.ToString("yyyyMMdd") + ".Log";

            LogHelper.WriteLog(LogFile.Error, "first");
            LogHelper.WriteLog(LogFile.Error, "second");

            string text = File.ReadAllText(file);
            Assert.Contains("first", text);
            Assert.True(text.IndexOf("first") < text.IndexOf("second"));
            File.Delete(file);
            // The file is deleted first because Directory.Delete fails on a folder that is not
            // empty.
            Directory.Delete(folder);
        }
    }
}
