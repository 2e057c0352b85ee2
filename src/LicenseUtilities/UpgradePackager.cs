using System;
using System.Collections.Generic;
using System.Linq;
using Utilities;

namespace LicenseUtilities
{
    /// <summary>
    /// Reads an upgrade package: the first line is the serial number of the store it is for, then
    /// one line per license entry, "typeId,seats,expiry" as the license files hold them.
    /// </summary>
    public class UpgradePackager : IDisposable
    {
        public string GetSerialNumberFromUpgradePackage(string text)
        {
            return PackageLines(text)[0];
        }

        public List<LicenseEntry> TranslateUpgradeList(string text)
        {
            var entryLines = PackageLines(text).Skip(1).ToList();
            var licenseEntries = new List<LicenseEntry>();
            for (ushort entryInd = 0; entryInd < entryLines.Count; entryInd++)
            {
                var entryParameters = entryLines[entryInd].Split(',');
                licenseEntries.Add(new LicenseEntry
                {
                    LicenseTypeId = StringUtils.ToUShort(entryParameters[0]),
                    NumberOfSeats = StringUtils.ToUShort(entryParameters[1]),
                    ExpirationDate = StringUtils.ToDateTimeEnglish(entryParameters[2]),
                    EntryInd = entryInd
                });
            }
            return licenseEntries;
        }

        private static List<string> PackageLines(string text)
        {
            return StringUtils.Split(text, Environment.NewLine, StringSplitOptions.RemoveEmptyEntries).ToList();
        }

        public void Dispose()
        {
        }
    }
}
