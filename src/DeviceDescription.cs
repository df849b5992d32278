/*
 * Plain data holder for one device's serial, name and firmware strings.
 */
namespace MSeriesControllerGUI
{
    public class DeviceDescription
    {
        public string serialNumber {get; set;}
        public string deviceName { get; set; }
        public string firmwareVersion { get; set; }
    }
}
