/*
 * Pairs two strings, Antecedent and Dependent, as public mutable fields.
 */
namespace UsbConfig
{
    public struct USBControllerDevice
    {
        public string Antecedent;
        public string Dependent;
    }
}
