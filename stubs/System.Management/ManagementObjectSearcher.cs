// Stand-in for WMI (System.Management): answers the queries that DriveSerialNum makes about USB
// disks from a table in the text file usb-disks.txt in the current folder, one disk a line:
//     drive,PNP device id,volume name        for example  E:,USBSTOR\DISK&VEN_X&PROD_Y\AB12&0,LICENSE
// No file means no USB disks. Only the members that DriveSerialNum calls are here.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementException : Exception
    {
        public ManagementException(string message) : base(message)
        {
        }
    }

    public class ManagementObject
    {
        private readonly Dictionary<string, object> _properties;

        internal ManagementObject(Dictionary<string, object> properties)
        {
            _properties = properties;
        }

        public object this[string propertyName]
        {
            get
            {
                if (!_properties.TryGetValue(propertyName, out var value))
                {
                    throw new ManagementException("Not found: " + propertyName);
                }
                return value;
            }
        }
    }

    public class ManagementObjectCollection : IEnumerable
    {
        private readonly List<ManagementObject> _objects;

        internal ManagementObjectCollection(IEnumerable<ManagementObject> objects)
        {
            _objects = objects.ToList();
        }

        public IEnumerator GetEnumerator()
        {
            return _objects.GetEnumerator();
        }
    }

    public class ManagementObjectSearcher
    {
        private const string DiskTableFile = "usb-disks.txt";

        private static readonly Regex DiskDriveQuery =
            new Regex(@"^SELECT DeviceID FROM Win32_DiskDrive WHERE PNPDeviceID='(.*)'$");
        private static readonly Regex AssociatorsQuery =
            new Regex(@"^ASSOCIATORS OF \{(\w+)\.DeviceID='(.*)'\} WHERE AssocClass=(\w+)$");

        private readonly string _query;

        public ManagementObjectSearcher(string queryString)
        {
            _query = queryString.Trim();
        }

        public ManagementObjectCollection Get()
        {
            var disks = ReadDisks();
            if (_query == "SELECT * FROM Win32_USBControllerDevice")
            {
                return Objects(disks.Select(disk => new Dictionary<string, object>
                {
                    { "Dependent", "\\\\" + Environment.MachineName + "\\root\\cimv2:Win32_PnPEntity.DeviceID=\"" + disk.PnpDeviceId.Replace("\\", "\\\\") + "\"" }
                }));
            }
            var match = DiskDriveQuery.Match(_query);
            if (match.Success)
            {
                var pnpDeviceId = Regex.Replace(match.Groups[1].Value, @"\\(.)", "$1");
                return Objects(disks.Where(disk => disk.PnpDeviceId == pnpDeviceId).Select(disk => new Dictionary<string, object>
                {
                    { "DeviceID", disk.DiskDriveId }
                }));
            }
            match = AssociatorsQuery.Match(_query);
            var association = match.Groups[1].Value + " " + match.Groups[3].Value;
            var deviceId = match.Groups[2].Value;
            if (match.Success && association == "Win32_DiskDrive Win32_DiskDriveToDiskPartition")
            {
                return Objects(disks.Where(disk => disk.DiskDriveId == deviceId).Select(disk => new Dictionary<string, object>
                {
                    { "DeviceID", disk.PartitionId }
                }));
            }
            if (match.Success && association == "Win32_DiskPartition Win32_LogicalDiskToPartition")
            {
                return Objects(disks.Where(disk => disk.PartitionId == deviceId).Select(disk => new Dictionary<string, object>
                {
                    { "DeviceID", disk.Drive },
                    { "VolumeName", disk.VolumeName }
                }));
            }
            // Only the four query texts above are answered, matched exactly and with case; any
            // other query throws here, unlike WMI, which answers any valid WQL query and reads its
            // keywords without regard to case.
            throw new ManagementException("Invalid query: " + _query);
        }

        private static ManagementObjectCollection Objects(IEnumerable<Dictionary<string, object>> objects)
        {
            return new ManagementObjectCollection(objects.Select(properties => new ManagementObject(properties)));
        }

        private static List<Disk> ReadDisks()
        {
            if (!File.Exists(DiskTableFile))
            {
                return new List<Disk>();
            }
            return File.ReadAllLines(DiskTableFile)
                .Where(line => line.Trim() != "")
                .Select((line, index) => new Disk(index, line.Split(',')))
                .ToList();
        }

        private class Disk
        {
            public readonly string Drive;
            public readonly string PnpDeviceId;
            public readonly string VolumeName;
            public readonly string DiskDriveId;
            public readonly string PartitionId;

            public Disk(int index, string[] columns)
            {
                Drive = columns[0].Trim();
                PnpDeviceId = columns[1].Trim();
                VolumeName = columns.Length > 2 ? columns[2].Trim() : "";
                DiskDriveId = "\\\\.\\PHYSICALDRIVE" + (index + 1);
                PartitionId = "Disk #" + (index + 1) + ", Partition #0";
            }
        }
    }
}
