using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace LicenseUtilities
{
    /// <summary>
    /// The id of this machine: a hash of the system's machine id (/etc/machine-id), or of the
    /// machine name where there is none.
    /// </summary>
    public static class HWIdGen
    {
        private const string MachineIdFile = "/etc/machine-id";

        public static string Value()
        {
            var machineId = File.Exists(MachineIdFile) ? File.ReadAllText(MachineIdFile).Trim() : Environment.MachineName;
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(machineId)), 0, 8);
        }
    }
}
