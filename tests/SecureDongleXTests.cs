/*
 * Each test starts with a dongle file that holds only id 4242. Dispose removes that file and the
 * state file. Entries added in two separate calls come back with indices 0 to 2, and a package
 * whose serial is the dongle's id as decimal text applies.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;
using static LicenseWrapper.Tests.Licenses;

namespace LicenseWrapper.Tests
{
    /// <summary>
    /// The pool over the SecureDongle X store, on the stand-in dongle of stubs/sdx: the dongle is
    /// plugged in while its file exists, which starts with the dongle's id followed by the blocks.
    /// </summary>
    public class SecureDongleXTests : IDisposable
    {
        const string DongleFile = "SDX.dongle";
        const int DongleId = 4242;
        readonly string _stateFile = Path.GetTempFileName();

        public SecureDongleXTests()
        {
            PlugInDongle();
        }

        static void PlugInDongle(byte[] lastAccessBlock = null)
        {
            using (var dongle = File.Create(DongleFile))
            {
                dongle.Write(BitConverter.GetBytes(DongleId));
                if (lastAccessBlock != null)
                {
                    // The last-access block starts after the 4-byte id and four 512-byte blocks,
                    // at byte 4 + 2048 = 2052.
                    dongle.Position = sizeof(int) + 4 * 512;
                    dongle.Write(lastAccessBlock);
                }
            }
        }

        public void Dispose()
        {
            File.Delete(DongleFile);
            File.Delete(_stateFile);
        }

        LicensePool InitializedPool(ILicenseWrapper store)
        {
            var pool = new LicensePool(store, _stateFile);
            pool.InitLicensePool();
            return pool;
        }

        [Fact]
        public void EntriesWrittenToTheDongle_ComeBackAndGrantSeats()
        {
            var store = new SecureDongleXLicenseImpl();
            store.AddLicenseEntries(new[] { Entry(1, 1, NextYear), Entry(2, 2, Expired) });
            store.AddLicenseEntry(Entry(3, 1, NextYear));

            var pool = InitializedPool(store);

            Assert.Equal(new[] { Entry(1, 1, NextYear, 0), Entry(2, 2, Expired, 1), Entry(3, 1, NextYear, 2) }, pool.LicenseEntryList);
            Assert.Equal(ERequestResult.GRANTED, pool.RequestLicense("alice", 3));
            Assert.Equal(ERequestResult.DENIED, pool.RequestLicense("bob", 3));
            // Bob is denied for the full type 3 but gets EXPIRED for type 2, whose only entry has
            // expired.
            Assert.Equal(ERequestResult.EXPIRED, pool.RequestLicense("bob", 2));

            // Update replaces all three entries, and a new store reads back just the one, at index
            // 0.
            store.UpdateLicenseEntries(new[] { Entry(4, 2, NextYear) });
            Assert.Equal(new[] { Entry(4, 2, NextYear, 0) }, new SecureDongleXLicenseImpl().GetLicenseList());
        }

        [Fact]
        public void UpgradePackageForTheDonglesId_Applies()
        {
            var pool = InitializedPool(new SecureDongleXLicenseImpl());

            Assert.Equal(DongleId.ToString(), pool.SerialNumber);
            Assert.Equal("success", pool.UpgradeLicenses(Package(DongleId.ToString(), Entry(5, 2, NextYear))));
            Assert.Equal(new[] { Entry(5, 2, NextYear, 0) }, new SecureDongleXLicenseImpl().GetLicenseList());
            Assert.Equal(2, pool.NumAvailableLicensesForType(5));
        }

        [Fact]
        public void LastAccessLaterThanToday_LocksTheServer()
        {
            // With only the id in the file, the server is not locked.
            Assert.False(new LicensePool(new SecureDongleXLicenseImpl(), _stateFile).IsLicenseServerLocked);

            var tomorrow = DateTime.Today.AddDays(1);
            // The block is the month byte, the day byte, then the year as a 2-byte short in
            // BitConverter's byte order. A date one day after today is enough to lock the server.
            PlugInDongle(new[] { (byte)tomorrow.Month, (byte)tomorrow.Day }.Concat(BitConverter.GetBytes((short)tomorrow.Year)).ToArray());

            Assert.True(new LicensePool(new SecureDongleXLicenseImpl(), _stateFile).IsLicenseServerLocked);
        }

        [Fact]
        public void WithoutDongle_ItIsNotThereAndSeatsAreDenied()
        {
            File.Delete(DongleFile);

            var pool = InitializedPool(new SecureDongleXLicenseImpl());

            // Without the dongle file, InitLicensePool does not throw, unlike the USB store, which
            // throws DongleNotFoundException. The pool is simply empty and denies seats.
            Assert.False(pool.IsDongleThere());
            Assert.Empty(pool.LicenseEntryList);
            Assert.Equal(ERequestResult.DENIED, pool.RequestLicense("alice", 1));
        }
    }
}
