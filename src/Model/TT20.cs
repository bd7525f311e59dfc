namespace UsbConfig.Model
{
    /// <summary>
    /// The USB request types of the TT20 series.
    /// </summary>
    public static class TT20
    {
        public static class ZoneUSB
        {
            public const byte RequestTypeOut = 0xCE;
            public const byte RequestTypeIn = 0xEC;
        }
    }
}
