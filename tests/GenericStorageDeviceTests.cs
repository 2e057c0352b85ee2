/*
 * Each test starts from a table of two USB disks, E: labeled DATA and F: labeled LICENSE, plus an
 * empty license file. Dispose removes the table, the license file and the temp state file. As
 * expected here, DriveSerialNum turns the PNP ids AB12&0 into AB120 and CD-34&0 into CD340.
 */
using System;
using System.IO;
using LicenseUtilities;
using Xunit;
using static LicenseWrapper.Tests.Licenses;

namespace LicenseWrapper.Tests
{
    /// <summary>
    /// The pool over the USB-drive store, with the USB disks listed in the table of the WMI
    /// stand-in (stubs/System.Management).
    /// </summary>
    public class GenericStorageDeviceTests : IDisposable
    {
        const string DiskTable = "usb-disks.txt";
        // The path that the store builds for the license file of drive F:.
        const string LicenseFile = "F:\\licenseinfo";
        readonly string _stateFile = Path.GetTempFileName();

        public GenericStorageDeviceTests()
        {
            ListDisks("E:,USBSTOR\\DISK&VEN_X&PROD_Y\\AB12&0,DATA", "F:,USBSTOR\\DISK&VEN_Z&PROD_W\\CD-34&0,LICENSE");
            File.WriteAllText(LicenseFile, "");
        }

        static void ListDisks(params string[] disks)
        {
            File.WriteAllLines(DiskTable, disks);
        }

        public void Dispose()
        {
            File.Delete(DiskTable);
            File.Delete(LicenseFile);
            File.Delete(_stateFile);
        }

        [Fact]
        public void DriveSerialNum_ListsEachDiskWithItsDriveCleanedSerialAndVolumeName()
        {
            Assert.Equal(new[] { new USB_DeviceInfo("E:", "AB120", "DATA"), new USB_DeviceInfo("F:", "CD340", "LICENSE") },
                new DriveSerialNum().DeviceInfo);
        }

        [Fact]
        public void EntriesWrittenToTheDrive_ComeBackAndGrantSeats()
        {
            var store = new GenericStorageDeviceImpl();
            store.AddLicenseEntries(new[] { Entry(1, 1, NextYear), Entry(2, 3, Expired) });
            var pool = new LicensePool(store, _stateFile);
            pool.InitLicensePool();

            Assert.Equal(new[] { Entry(1, 1, NextYear, 0), Entry(2, 3, Expired, 1) }, pool.LicenseEntryList);
            // The pool's serial is the one from the LICENSE volume F:, not from the first disk
            // listed.
            Assert.Equal("CD340", pool.SerialNumber);
            Assert.Equal(ERequestResult.GRANTED, pool.RequestLicense("alice", 1));
            Assert.Equal(ERequestResult.DENIED, pool.RequestLicense("bob", 1));
            Assert.Equal(ERequestResult.EXPIRED, pool.RequestLicense("bob", 2));

            // UpdateLicenseEntries replaces the stored list rather than appending to it. A freshly
            // built store then reads back only the new entry, at index 0.
            store.UpdateLicenseEntries(new[] { Entry(4, 2, NextYear) });
            Assert.Equal(new[] { Entry(4, 2, NextYear, 0) }, new GenericStorageDeviceImpl().GetLicenseList());
        }

        [Fact]
        public void LicenseFileOfAnotherDrivesSerial_DoesNotDecrypt()
        {
            new GenericStorageDeviceImpl().AddLicenseEntry(Entry(1, 1, NextYear));

            // The license file stays where it was, but F: now reports serial EF560. Reading the
            // file under that serial gives an empty list rather than an exception.
            ListDisks("F:,USBSTOR\\DISK&VEN_Z&PROD_W\\EF56&0,LICENSE");

            Assert.Empty(new GenericStorageDeviceImpl().GetLicenseList());
        }

        [Fact]
        public void WithoutDisks_TheListRaisesDongleNotFoundAndSeatsAreDenied()
        {
            // With no table there are no disks. InitLicensePool throws DongleNotFoundException,
            // yet the pool still answers a later request with DENIED.
            File.Delete(DiskTable);
            var pool = new LicensePool(new GenericStorageDeviceImpl(), _stateFile);

            Assert.Throws<DongleNotFoundException>(() => pool.InitLicensePool());
            Assert.Equal(ERequestResult.DENIED, pool.RequestLicense("alice", 1));
        }
    }
}
