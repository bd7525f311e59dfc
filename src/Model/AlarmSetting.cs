/*
 * Holds a low and a high alarm bound plus an enable flag, built empty or from both bounds.
 */
namespace UsbConfig.Model
{
    public class AlarmSetting
    {
        public double L { get; set; }

        public double H { get; set; }

        public bool IsEnable { get; set; } = true;

        public AlarmSetting()
        {
        }

        public AlarmSetting(double l, double h)
        {
            this.L = l;
            this.H = h;
        }
        /// <summary>
        /// Compares the bounds by exact double equality; IsEnable is ignored, and a null argument
        /// never matches.
        /// </summary>
        public bool IsSame(AlarmSetting alarmSetting)
        {
            if (alarmSetting == null) return false;
            if (alarmSetting.L != this.L) return false;
            if (alarmSetting.H != this.H) return false;
            return true;
        }
    }
}
