using UsbConfig;
using Xunit;

namespace UsbConfig.Tests
{
    public class BytesUtilTests
    {
        [Fact]
        public void DeviceAddressTextBecomesBigEndianInt()
        {
            Assert.Equal(0x03000911, BytesUtil.ToInt(BytesUtil.FromHexString("03000911")));
        }
    }
}
