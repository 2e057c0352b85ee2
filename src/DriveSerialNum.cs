/*
 * Enumerates USB-attached disks through WMI and records, for each logical volume on them, its
 * drive letter, volume name and a serial string taken from the USB device's PnP identifier. The
 * constructor does all the work. It walks each USB controller association, finds the disk drive
 * with the matching PnP ID, and then follows the disk-to-partition and partition-to-logical-disk
 * associations. Each logical disk found adds one USB_DeviceInfo to DeviceInfo, so a stick with two
 * volumes yields two entries that share a serial. A ManagementException ends the enumeration and
 * keeps whatever entries were already collected.
 */
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Text.RegularExpressions;

namespace LicenseWrapper
{
    /// <summary>
    /// Value holder whose properties are set only in the constructor; equality and hashing compare
    /// all three properties together.
    /// </summary>
    public class USB_DeviceInfo
    {
        public string Drive { get; private set; }
        public string SerialID { get; private set; }
        public string VolumeName { get; private set; }


        public USB_DeviceInfo(string drive, string serialId, string volumeName)
        {
            VolumeName = volumeName;
            Drive = drive;
            // Removes every run of non-alphanumeric characters, so a serial such as "AB-12_34" is
            // stored as "AB1234".
            SerialID = Regex.Replace(serialId, "[^A-Za-z0-9]+", "");
        }

        protected bool Equals(USB_DeviceInfo other)
        {
            return string.Equals(Drive, other.Drive) && string.Equals(SerialID, other.SerialID) && string.Equals(VolumeName, other.VolumeName);
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            // Because runtime types must match exactly, a subclass instance never equals a base
            // instance even when their fields are identical.
            if (obj.GetType() != GetType()) return false;
            return Equals((USB_DeviceInfo)obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                int hashCode = Drive != null ? Drive.GetHashCode() : 0;
                // The multiply-and-xor runs inside unchecked so the product wraps on overflow
                // instead of throwing; a null field contributes 0.
                hashCode = (hashCode * 397) ^ (SerialID != null ? SerialID.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (VolumeName != null ? VolumeName.GetHashCode() : 0);
                return hashCode;
            }
        }
    }

    public class DriveSerialNum
    {
        private readonly log4net.ILog _log = log4net.LogManager.GetLogger(typeof(DriveSerialNum));
        /// <summary>
        /// Filled only by the constructor, so a new instance is needed to see drives that changed.
        /// </summary>
        public List<USB_DeviceInfo> DeviceInfo { get; private set; }

        public DriveSerialNum()
        {
            _log.Info("DriveSerialNum");
            DeviceInfo = new List<USB_DeviceInfo>();

            try
            {
                var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_USBControllerDevice");
                ManagementObjectCollection collection = searcher.Get();

                foreach (ManagementObject device in collection)
                {
                    // Dependent is a WMI object path whose key value follows the first '='. Taking
                    // that part and dropping the quotes leaves the PnP device ID.
                    string deviceId = device["Dependent"].ToString().Split('=')[1].Replace("\"", "");
                    _log.Info(deviceId);

                    // Single quotes are backslash-escaped so the ID can sit inside the quoted WQL
                    // string literal.
                    var diskDriveSearcher = new ManagementObjectSearcher("SELECT DeviceID FROM Win32_DiskDrive WHERE PNPDeviceID='" + deviceId.Replace("'", "\\'") + "'");
                    foreach (ManagementObject diskDrive in diskDriveSearcher.Get())
                    {
                        // Hops from the disk drive to its partitions; the nested query makes the
                        // same hop from each partition to its logical disks.
                        var diskQuery = "ASSOCIATORS OF {Win32_DiskDrive.DeviceID='" + diskDrive["DeviceID"] + "'} " +
                                        "WHERE AssocClass=Win32_DiskDriveToDiskPartition";

                        var diskPartitionSearcher = new ManagementObjectSearcher(diskQuery);
                        foreach (ManagementObject diskPartition in diskPartitionSearcher.Get())
                        {
                            var partitionQuery = "ASSOCIATORS OF {Win32_DiskPartition.DeviceID='" + diskPartition["DeviceID"] + "'} " +
                                                 "WHERE AssocClass=Win32_LogicalDiskToPartition";

                            var logicalSearcher = new ManagementObjectSearcher(partitionQuery);
                            foreach (ManagementObject logicalDisk in logicalSearcher.Get())
                            {
                                var driveLetter = (string)logicalDisk["DeviceID"];
                                var volumeName = (string)logicalDisk["VolumeName"];
                                // The segment after the last double backslash in the PnP ID is
                                // used as the serial, and the USB_DeviceInfo constructor then
                                // strips non-alphanumerics from it. If the ID has no double
                                // backslash, Last returns the whole ID.
                                var diskSerialNum = deviceId.Split(new[] { "\\\\" }, System.StringSplitOptions.None).Last();
                                DeviceInfo.Add(new USB_DeviceInfo(driveLetter, diskSerialNum, volumeName));
                            }
                        }
                    }
                }
            }
            catch (ManagementException)
            {
                /* Do nothing */
            }



        }
    }
}
