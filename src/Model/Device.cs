namespace UsbConfig.Model
{
    /// <summary>
    /// The identity of a logger as read from it; DeviceConfig adds its settings.
    /// </summary>
    public class Device
    {
        public string ID { get; set; }
        public DeviceType DType { get; set; } = DeviceType.Unknown;
        public string Hardware { get; set; }
        public string FirmwareVersion { get; set; }
        public string CCID { get; set; }
        public string IMEI { get; set; }

        /// <summary>
        /// A copy of the runtime object, so a DeviceConfig clones to a DeviceConfig.
        /// </summary>
        public object Clone()
        {
            return MemberwiseClone();
        }
    }
}
