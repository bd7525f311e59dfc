/*
 * Defines two choices, DHCP stored as 0 and Static as 1.
 */
namespace UsbConfig.Model
{
    public enum DHCPType
    {
        DHCP = 0,
        Static = 1,
    }
}
