namespace com.ixtezo.util
{
    /// <summary>
    /// The USB commands that read and write a logger's parameters.
    /// </summary>
    public static class eUsbCmd
    {
        public const byte CMD_GetParam = 0xEC;
        public const byte CMD_SetParam = 0xCE;
    }
}
