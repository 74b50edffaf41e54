/*
 * Plain data holder for the descriptive strings of one USB device, filled through the settable
 * properties or all at once through the five-argument constructor.
 */
namespace ElviRio
{
    /// <summary>
    /// Holds the details of a USB device.
    /// </summary>
    public class USBDeviceInfo
    {
        public string Description { get; set; }

        public string Manufacturer { get; set; }

        public string Name { get; set; }

        public string DeviceID { get; set; }

        public string Status { get; set; }

        public USBDeviceInfo()
        {
        }

        /// <summary>
        /// Copies each argument into the matching property; null values are stored as given.
        /// </summary>
        public USBDeviceInfo(string strDescription, string strManufacturer, string strName, string strDeviceID, string strStatus)
        {
            Description = strDescription;
            Manufacturer = strManufacturer;
            Name = strName;
            DeviceID = strDeviceID;
            Status = strStatus;
        }
    }
}
