/*
 * Each test builds a pool over the hardware-id store on a fresh temp state file. The tests check
 * seat grants and denials, free-seat counts, idle timeouts, saving and restoring the seat state,
 * upgrade packages and the encryption of the stored file. The store writes to a fixed file, so a
 * new HWLicenseImpl reads back what an earlier one wrote.
 */
using System;
using System.IO;
using System.Linq;
using LicenseUtilities;
using Xunit;
using static LicenseWrapper.Tests.Licenses;

namespace LicenseWrapper.Tests
{
    /// <summary>
    /// The pool over the hardware-id store, as the license server joins them.
    /// </summary>
    public class LicensePoolTests : IDisposable
    {
        readonly string _stateFile = Path.GetTempFileName();
        readonly HWLicenseImpl _store = new HWLicenseImpl();

        /// <summary>
        /// The order is: initialize the store, write the entries, then build the pool and call
        /// InitLicensePool, which reads those entries.
        /// </summary>
        LicensePool PoolWith(params LicenseEntry[] entries)
        {
            _store.InitializeDongle();
            _store.AddLicenseEntries(entries);
            var pool = new LicensePool(_store, _stateFile);
            pool.InitLicensePool();
            return pool;
        }

        public void Dispose()
        {
            File.Delete(_stateFile);
        }

        [Fact]
        public void RequestLicense_GrantsFreeSeats_DeniesWhenFull_AndReportsExpiredTypes()
        {
            var pool = PoolWith(Entry(1, 2, NextYear), Entry(2, 1, Expired));

            Assert.Equal(ERequestResult.GRANTED, pool.RequestLicense("alice", 1));
            Assert.Equal(ERequestResult.GRANTED, pool.RequestLicense("bob", 1));
            Assert.Equal(ERequestResult.DENIED, pool.RequestLicense("carol", 1));
            // Alice already holds a seat, so asking again is granted without taking another.
            Assert.Equal(ERequestResult.GRANTED, pool.RequestLicense("alice", 1));
            Assert.Equal(ERequestResult.EXPIRED, pool.RequestLicense("dave", 2));
            // There is one seat for each licensed seat, in entry order: two for the type 1 entry,
            // then one for type 2. A free seat has an empty Uid, and the seat of the expired entry
            // stays free.
            Assert.Equal(new[] { "alice", "bob", "" }, pool.LicenseSeats.Select(seat => seat.Uid));
        }

        [Fact]
        public void RequestLicense_DeniesRatherThanExpiresWhenOnlyTheValidSeatsAreTaken()
        {
            // A valid type 1 entry exists but is full, so bob's result is DENIED rather than
            // EXPIRED, even though an expired type 1 entry also exists.
            var pool = PoolWith(Entry(1, 1, NextYear), Entry(1, 1, Expired));

            Assert.Equal(ERequestResult.GRANTED, pool.RequestLicense("alice", 1));
            Assert.Equal(ERequestResult.DENIED, pool.RequestLicense("bob", 1));
        }

        [Fact]
        public void FreeSeats_AreCountedPerTypeWithoutExpiredSeats_AndPerEntry()
        {
            var pool = PoolWith(Entry(1, 2, NextYear), Entry(1, 3, NextYear), Entry(1, 1, Expired), Entry(2, 4, NextYear));

            pool.RequestLicense("alice", 1);

            // For type 1, the valid seats are 2 + 3 = 5; the expired seat is left out, and alice's
            // seat brings the count to 4. For type 2 the count is 4.
            Assert.Equal(4, pool.NumAvailableLicensesForType(1));
            Assert.Equal(4, pool.NumAvailableLicensesForType(2));
            // Per entry, alice's seat came from the first entry, leaving 1 of 2. The expired entry
            // still counts its 1 free seat here.
            Assert.Equal(new[] { 1, 3, 1, 4 }, pool.LicenseEntryList.Select(entry => (int)pool.NumAvailableLicensesForEntry(entry)));
        }

        [Fact]
        public void CleanUpTimedOutSeats_FreesSeatsIdlePastFifteenMinutesOnly()
        {
            var pool = PoolWith(Entry(1, 2, NextYear));
            pool.RequestLicense("alice", 1);
            pool.RequestLicense("bob", 1);
            // The timeouts are set directly. The seat idle for 16 minutes is freed; the one idle
            // for 14 minutes is kept.
            pool.LicenseSeats[0].TimeOut = DateTime.Now.AddMinutes(-16);
            pool.LicenseSeats[1].TimeOut = DateTime.Now.AddMinutes(-14);

            pool.CleanUpTimedOutSeats();

            Assert.Equal(new[] { "", "bob" }, pool.LicenseSeats.Select(seat => seat.Uid));
        }

        [Fact]
        public void RestoreLicenseState_BringsBackTheStoredSeats()
        {
            var pool = PoolWith(Entry(1, 2, NextYear), Entry(2, 1, NextYear));
            pool.RequestLicense("alice", 2);
            pool.StoreLicenseState();
            pool.ClearLicensePool();

            // The state is saved to the file, the pool is cleared, then the state is read back.
            // Alice's seat is the third one, the single type 2 seat that follows the two type 1
            // seats.
            pool.RestoreLicenseState();

            Assert.Equal(new[] { "", "", "alice" }, pool.LicenseSeats.Select(seat => seat.Uid));
            Assert.Equal(2, pool.LicenseEntryList.Count);
            Assert.Equal(ERequestResult.GRANTED, pool.RequestLicense("alice", 2));
            // Alice already holds the only type 2 seat, so bob is denied.
            Assert.Equal(ERequestResult.DENIED, pool.RequestLicense("bob", 2));
        }

        [Fact]
        public void UpgradeLicenses_AppliesOnlyAChangedPackageForThisStore()
        {
            var pool = PoolWith(Entry(1, 2, NextYear));
            var serial = pool.SerialNumber;

            // The results are checked in this order: a package for another serial gives invalidsn,
            // and an empty package gives invalidpack. A seat count that fails to parse also gives
            // invalidpack, and a package equal to the current entries gives nochange.
            Assert.Equal("invalidsn", pool.UpgradeLicenses(Package("0" + serial, Entry(1, 5, NextYear))));
            Assert.Equal("invalidpack", pool.UpgradeLicenses(""));
            Assert.Equal("invalidpack", pool.UpgradeLicenses(serial + Environment.NewLine + "1,five," + NextYear));
            Assert.Equal("nochange", pool.UpgradeLicenses(Package(serial, Entry(1, 2, NextYear))));
            Assert.Equal("success", pool.UpgradeLicenses(Package(serial, Entry(1, 5, NextYear), Entry(3, 1, NextYear))));

            // The upgraded entries are indexed 0 and 1 in package order. They are written through
            // to the store, where a new HWLicenseImpl reads them back.
            var upgraded = new[] { Entry(1, 5, NextYear, 0), Entry(3, 1, NextYear, 1) };
            Assert.Equal(upgraded, pool.LicenseEntryList);
            Assert.Equal(upgraded, new HWLicenseImpl().GetLicenseList());
            // All 5 seats of the upgraded type 1 are free.
            Assert.Equal(5, pool.NumAvailableLicensesForType(1));
        }

        [Fact]
        public void AreThereAnyLicenseChanges_ComparesAnEncryptedPackageWithThePool()
        {
            var pool = PoolWith(Entry(1, 2, NextYear));
            var password = HexEncoder.PackagePassword;

            // The package goes through the same hex-over-AES_HMAC form that
            // HexEncoder.DecryptAndDecode reads. A package under another password does not decrypt
            // and yields false rather than an exception.
            Assert.False(pool.AreThereAnyLicenseChanges(EncryptedPackage(Package(pool.SerialNumber, Entry(1, 2, NextYear)), password)));
            Assert.True(pool.AreThereAnyLicenseChanges(EncryptedPackage(Package(pool.SerialNumber, Entry(1, 3, NextYear)), password)));
            Assert.False(pool.AreThereAnyLicenseChanges(EncryptedPackage(Package(pool.SerialNumber, Entry(1, 3, NextYear)), "another" + password)));
        }

        [Fact]
        public void HardwareStore_KeepsEntriesEncryptedUnderItsOwnPassword()
        {
            _store.InitializeDongle();
            _store.AddLicenseEntry(Entry(7, 3, NextYear));
            _store.AddLicenseEntry(Entry(8, 1, Expired));

            Assert.Equal(new[] { Entry(7, 3, NextYear, 0), Entry(8, 1, Expired, 1) }, new HWLicenseImpl().GetLicenseList());
            var licenseFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "AlraLio", "Nucleos", "lo");
            // The store's file is at a fixed path under common application data; its raw text must
            // not contain the entry as plain text.
            Assert.DoesNotContain("7,3,", File.ReadAllText(licenseFile));

            var encrypted = AES_HMAC.SimpleEncryptWithPassword("7,3,", "password");
            Assert.Equal("7,3,", AES_HMAC.SimpleDecryptWithPassword(encrypted, "password"));
            Assert.Null(AES_HMAC.SimpleDecryptWithPassword(encrypted, "another password"));
            var altered = Convert.FromBase64String(encrypted);
            // For "7,3," the message is 48 header bytes, 16 cipher bytes and a 32-byte tag, 96 in
            // all. Index ^40 is 56, inside the cipher text, so the HMAC check fails and null is
            // returned before any decryption.
            altered[^40] ^= 1;
            Assert.Null(AES_HMAC.SimpleDecryptWithPassword(Convert.ToBase64String(altered), "password"));
        }
    }
}
