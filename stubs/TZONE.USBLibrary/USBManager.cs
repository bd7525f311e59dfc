/*
 * Stand-in for the logger maker's USB library, which can't be had. It holds only the members the
 * program calls. It reaches no device: Scanner finds no logger, Read and Write fail and
 * LatestErrMsg says why, so the program goes on to its own SCSI.dll path.
 */
using Microsoft.Win32.SafeHandles;

namespace TZONE.USBLibrary
{
    public class USBManager
    {
        private const string NoDevice = "No logger found: the USB library is a stand-in that reaches no device.";

        private static readonly USBManager instance = new USBManager();

        public static USBManager GetInstance()
        {
            return instance;
        }

        public string LatestErrMsg { get; private set; } = "";

        public SafeFileHandle[] Scanner(string filter)
        {
            LatestErrMsg = NoDevice;
            return new SafeFileHandle[0];
        }

        public bool Read(SafeFileHandle handle, byte cmd, int addr, ref byte[] bytes)
        {
            LatestErrMsg = NoDevice;
            return false;
        }

        public bool Write(SafeFileHandle handle, byte cmd, int addr, byte[] bytes)
        {
            LatestErrMsg = NoDevice;
            return false;
        }

        public void Close(SafeFileHandle handle)
        {
            handle?.Dispose();
        }
    }
}
