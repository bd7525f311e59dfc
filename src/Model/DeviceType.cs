/*
 * Lists device models; from TT19 (implicitly 8) on, values are explicit, so 9, 10 and 12 have no
 * name.
 */
namespace UsbConfig.Model
{
    public enum DeviceType
    {
        Unknown,
        TT18,
        WF501,
        WF501B,
        TT18_2G_S,

        WF502,
        WF502B,
        HD01,
        TT19,
        TT19EX = 11,
        TT19SI = 13,
        TT19SE = 14,
        TT18_4G_T = 15,
        WF503L = 16,
        WF503B = 17,
        WF503C = 18,
        TT18D = 19,
        TT20 = 20,
        TT20SI = 21,
        TT20SE = 22,
    }
}
