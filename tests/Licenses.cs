/*
 * These helpers build entries and upgrade packages in the forms that UpgradePackager and
 * HexEncoder read. Package writes the serial number and then one "type,seats,expiry" line per
 * entry, with the expiry in StringUtils' en-US form so it parses back. EncryptedPackage
 * hex-encodes the AES_HMAC base64 text.
 */
using System;
using System.Linq;
using System.Text;
using LicenseUtilities;
using Utilities;
using Xunit;

// The stores keep their files in fixed places, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LicenseWrapper.Tests
{
    static class Licenses
    {
        /// <summary>
        /// A date relative to today keeps the entry valid on any run; the fixed date is always in
        /// the past.
        /// </summary>
        public static readonly DateTime NextYear = DateTime.Today.AddYears(1);
        public static readonly DateTime Expired = new DateTime(2000, 1, 1);

        /// <summary>
        /// The index defaults to 0, so expected lists must pass each entry's position explicitly.
        /// </summary>
        public static LicenseEntry Entry(ushort type, ushort seats, DateTime expiry, ushort index = 0)
        {
            return new LicenseEntry { LicenseTypeId = type, NumberOfSeats = seats, ExpirationDate = expiry, EntryInd = index };
        }

        public static string Package(string serialNumber, params LicenseEntry[] entries)
        {
            return string.Join(Environment.NewLine, new[] { serialNumber }.Concat(entries.Select(entry =>
                entry.LicenseTypeId + "," + entry.NumberOfSeats + "," + StringUtils.ToEnglishDateTimeString(entry.ExpirationDate))));
        }

        public static string EncryptedPackage(string package, string password)
        {
            return Convert.ToHexString(Encoding.UTF8.GetBytes(AES_HMAC.SimpleEncryptWithPassword(package, password)));
        }
    }
}
