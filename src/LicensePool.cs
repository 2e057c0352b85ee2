/*
 * Turns the license entries read through an ILicenseWrapper into one seat per licensed slot and
 * hands seats to callers by user ID and license type. InitLicensePool must run before seat
 * operations: it loads the entries, expands each into its seats and builds a StaleSeatFinder over
 * that seat list. Seat state can be saved to a binary file and reloaded, but RestoreLicenseState
 * reuses the saved seats only when the wrapper's serial ID matches the one recorded at the last
 * save; otherwise seats start unclaimed. Expiry is judged against the wrapper's DongleTime, not
 * the system clock. UpgradeLicenses replaces the stored entries from a package bound to that
 * serial ID and then rebuilds the pool.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using LicenseUtilities;
using Utilities;

namespace LicenseWrapper {
    public class LicensePool : ILicensePool {
        /// <summary>
        /// Passed to every StaleSeatFinder this class builds.
        /// </summary>
        private const int TimeoutMinutes = 15;
        private readonly ILicenseWrapper _licenseWrapper;
        /// <summary>
        /// Rebuilt whenever LicenseSeats is replaced, since it is constructed with that list;
        /// CleanUpTimedOutSeats does nothing until one exists.
        /// </summary>
        private StaleSeatFinder _staleSeatFinder;
        private readonly string _licenseStateStorageFile;
        public IList<LicenseEntry> LicenseEntryList { get; private set; }
        public IList<LicenseSeat> LicenseSeats { get; private set; }
        /// <summary>
        /// Serial ID recorded by this instance's last StoreLicenseState. It is null before any
        /// save, so a restore before any store rebuilds seats from entries unless SerialID is also
        /// null.
        /// </summary>
        private string _storedSerialNumber;

        private readonly log4net.ILog _log = log4net.LogManager.GetLogger(typeof(LicensePool));

        public LicensePool(ILicenseWrapper licenseWrapper, string licenseStateStorageFile) {
            _licenseWrapper = licenseWrapper;
            _licenseStateStorageFile = licenseStateStorageFile;
        }

        /// <summary>
        /// Order matters: seats are built from the freshly loaded LicenseEntryList, and the finder
        /// must receive the new seat list.
        /// </summary>
        public void InitLicensePool() {
            LicenseEntryList = _licenseWrapper.GetLicenseList();
            LicenseSeats = InitLicenseSeats();
            _staleSeatFinder = new StaleSeatFinder(LicenseSeats, TimeoutMinutes);
        }

        /// <summary>
        /// Empties the existing lists in place, so both stay non-null if they were set.
        /// </summary>
        public void ClearLicensePool() {
            if(LicenseEntryList != null) {
                LicenseEntryList.Clear();
            }
            if(LicenseSeats != null) {
                LicenseSeats.Clear();
            }
        }

        /// <summary>
        /// Creates one seat per seat count, each copying its entry's expiry, type and EntryInd.
        /// Example: entries (type 1, 2 seats) and (type 4, 1 seat) yield three seats with empty
        /// Uid, two of type 1 and one of type 4.
        /// </summary>
        private IList<LicenseSeat> InitLicenseSeats() {
            var seats = new List<LicenseSeat>();
            if(LicenseEntryList == null) {
                return seats;
            }
            foreach (var licenseEntry in LicenseEntryList) {
                _log.Info("Adding seats for License Type: " + licenseEntry.LicenseTypeId);
                for (int seatIndex = 0; seatIndex < licenseEntry.NumberOfSeats; seatIndex++) {
                    var seat = new LicenseSeat {
                                   ExpirationDate = licenseEntry.ExpirationDate,
                                   LicenseType = licenseEntry.LicenseTypeId,
                                   EntryInd = licenseEntry.EntryInd
                    };
                    seats.Add(seat);
                }
            }
            return seats;
        }

        public int NumLicenses {
            get { return LicenseEntryList != null ? LicenseEntryList.Count : 0; }
        }

        public int SeatTimeoutTime { get; set; }

        public ILicenseWrapper LicenseWrapper {
            get { return _licenseWrapper; }
        }

        /// <summary>
        /// A caller already holding a seat of this type gets that seat's TimeOut set to the
        /// wrapper's DongleTime, and no second seat is taken.
        /// </summary>
        private bool IsUserAlreadyLicensed(string id, UInt16 licenseType) {
            _log.Info("IsUserAlreadyLicensed");
            var userSeat = GetUserSeat(id, licenseType);
            if (userSeat == null) return false;
            _log.Info("Check dongle time");
            userSeat.TimeOut = LicenseWrapper.DongleTime;
            return true;
        }

        /// <summary>
        /// Checks run in this order. An existing seat for the ID is granted before expiry is looked
        /// at; then the type may be reported expired; then the request is denied if no free
        /// unexpired seat remains; otherwise the first free seat is claimed. A detected clock
        /// rollback is only logged and does not block the request, and every exception becomes
        /// DENIED.
        /// </summary>
        public ERequestResult RequestLicense(string id, UInt16 licenseType) {
            try {
                _log.Info("Request license");
                if(_licenseWrapper.CheckClockRollback()) {
                    _log.Error("System clock has been rolled back.");
                }
                _log.Info("Is user licensed");
                if (IsUserAlreadyLicensed(id, licenseType)) return ERequestResult.GRANTED;
                _log.Info("Seats expired");
                if (AreAllSeatsExpired(licenseType)) return ERequestResult.EXPIRED;
                _log.Info("Check available licenses");
                if (!AvailableLicensesForType(licenseType).Any()) return ERequestResult.DENIED;
                _log.Info("Claim license");
                ClaimLicense(id, licenseType);
            } catch (DongleNotFoundException e) {
                _log.Warn("Dongle not found", e);
                return ERequestResult.DENIED;
            } catch (Exception ex) {
                _log.Warn("Request License Exception" + ex.Message, ex);
                return ERequestResult.DENIED;
            }
            return ERequestResult.GRANTED;
        }

        public bool IsLicenseEntryExpired(LicenseEntry licenseEntry) {
            return licenseEntry.ExpirationDate < _licenseWrapper.DongleTime.Date;
        }

        /// <summary>
        /// EXPIRED is reported only when the type has at least one unclaimed seat and no seat of
        /// that type, claimed or not, expires on or after DongleTime's date. If every seat is
        /// claimed, the result is false and RequestLicense ends with DENIED instead; a type with no
        /// seats also gives false.
        /// </summary>
        private bool AreAllSeatsExpired(UInt16 licenseType) {
            bool allExpired = false;
            if(LicensesForType(licenseType).Any(seat => seat.Uid == String.Empty)) {  // if there are empty seats...
                allExpired = !LicensesForType(licenseType).Any(seat => seat.ExpirationDate.Date >= _licenseWrapper.DongleTime.Date);
                //... check for unexpired seats (there are none a return true)
            }
            return allExpired;
        }

        /// <summary>
        /// Only the first available seat is claimed, because the loop breaks after one. TimeOut is
        /// set from the system clock here, whereas IsUserAlreadyLicensed sets it from DongleTime.
        /// </summary>
        private void ClaimLicense(string id, UInt16 licenseType) {
            foreach (var licenseSeat in AvailableLicensesForType(licenseType)) {
                licenseSeat.Uid = id;
                licenseSeat.TimeOut = DateTime.Now;
                break;
            }
        }

        private IEnumerable<LicenseSeat> LicensesForType(UInt16 licenseType) {
            return LicenseSeats.Where(seat => seat.LicenseType == licenseType);
        }

        /// <summary>
        /// A seat is free when its expiry date is on or after DongleTime's date, so a seat expiring
        /// today still counts, and its Uid is empty. Evaluation is deferred, so each enumeration
        /// sees the current seat state.
        /// </summary>
        private IEnumerable<LicenseSeat> AvailableLicensesForType(UInt16 licenseType) {
            return LicensesForType(licenseType).Where(seat => seat.ExpirationDate.Date >= _licenseWrapper.DongleTime.Date
                                                              &&
                                                              seat.Uid.Equals(String.Empty));
        }

        /// <summary>
        /// Matches Uid exactly and returns the first match. An empty id matches the first unclaimed
        /// seat, since unclaimed seats have an empty Uid.
        /// </summary>
        private LicenseSeat GetUserSeat(string id, UInt16 licenseType) {
            var allTypes = LicenseSeats.Where(l => l.LicenseType == licenseType).ToList();
            _log.Info("GetUserSeat - Seats: " + allTypes.Count);
            var userSeat = allTypes.FirstOrDefault(seat => seat.Uid.Equals(id));
            _log.Info("GetUserSeat - Seat: " + (userSeat != null ? "OK" : "null"));
            return userSeat;
        }

        public UInt16 NumAvailableLicensesForType(UInt16 licenseTypeNum) {
            return (UInt16) AvailableLicensesForType(licenseTypeNum).Count();
        }

        public void CleanUpTimedOutSeats() {
            if (_staleSeatFinder != null) {
                _staleSeatFinder.FreeStaleSeats();
            }
        }

        /// <summary>
        /// Counts unclaimed seats belonging to one entry, matched by EntryInd, and does not check
        /// expiry, unlike NumAvailableLicensesForType.
        /// </summary>
        public UInt16 NumAvailableLicensesForEntry(LicenseEntry licenseEntry) {
            return
                (UInt16)
                LicenseSeats.Where(seat => seat.EntryInd == licenseEntry.EntryInd && seat.Uid.Equals(String.Empty)).
                    Count();
        }

        public bool IsDongleThere() {
            try {
                return _licenseWrapper.CheckForDongle();
            } catch (DongleNotFoundException) {
                return false;
            }
        }

        /// <summary>
        /// Entries are always reloaded from the wrapper. Seats come from the state file only when
        /// the serial matches the last save; otherwise fresh seats are built. The finder is rebuilt
        /// in both cases because LicenseSeats may now be a new list.
        /// </summary>
        public void RestoreLicenseState() {
            _licenseWrapper.ResetDongleInfo();
            LicenseEntryList = _licenseWrapper.GetLicenseList();
            if (LicenseEntryList != null)
                _log.Debug(string.Format("restoring info about {0} licenses for dongle {1} and last dongle {2}", 
                    LicenseEntryList.Count, SerialNumber, _storedSerialNumber));
            
            if (_storedSerialNumber == SerialNumber) {
                ReadLicense();
            } else {
                LicenseSeats = InitLicenseSeats();
            }
           _staleSeatFinder = new StaleSeatFinder(LicenseSeats, TimeoutMinutes);
        }

        /// <summary>
        /// Reads records in the order StoreLicenseState writes them: EntryInd, type,
        /// length-prefixed Uid, then expiry and timeout as DateTime binary longs, until the end of
        /// the stream. A failure retries at once, and the sixth failed attempt rethrows.
        /// </summary>
        private void ReadLicense() {
            int readTry = 0;
            while (true) {
                try {
                    using (var fs = new FileStream(_licenseStateStorageFile, FileMode.Open)) {
                        fs.Position = 0;
                        using (var reader = new BinaryReader(fs)) {
                            // Cleared inside the retry loop so a partially read earlier attempt
                            // leaves no duplicate seats.
                            LicenseSeats.Clear();
                            while (fs.Position < fs.Length) {
                                var seat = new LicenseSeat();
                                seat.EntryInd = reader.ReadUInt16();
                                seat.LicenseType = reader.ReadUInt16();
                                seat.Uid = reader.ReadString();
                                seat.ExpirationDate = DateTime.FromBinary(reader.ReadInt64());
                                seat.TimeOut = DateTime.FromBinary(reader.ReadInt64());
                                LicenseSeats.Add(seat);
                            }
                        }
                    }
                    break;
                } catch (Exception e) {
                    readTry++;
                    _log.Error("Error accessing the license (Retry: " + readTry + "): " + e.Message);
                    if (readTry > 5)
                        throw e;
                }
            }
        }

        /// <summary>
        /// FileMode.Create truncates any earlier state. The serial recorded afterward is what
        /// RestoreLicenseState compares to decide whether this file applies.
        /// </summary>
        public void StoreLicenseState() {
            if (LicenseSeats == null) {
                return;
            }
            using (var fs = new FileStream(_licenseStateStorageFile, FileMode.Create)) {
                using (var writer = new BinaryWriter(fs)) {
                    foreach (var seat in LicenseSeats) {
                        writer.Write(seat.EntryInd);
                        writer.Write(seat.LicenseType);
                        writer.Write(seat.Uid);
                        writer.Write(seat.ExpirationDate.ToBinary());
                        writer.Write(seat.TimeOut.ToBinary());
                        writer.Flush();
                    }
                    _storedSerialNumber = SerialNumber;
                }
            }
        }

        /// <summary>
        /// Reading this also runs the wrapper's rollback check, which for HWLicenseImpl can rewrite
        /// its stored access time.
        /// </summary>
        public bool IsLicenseServerLocked {
            get {
                if (_licenseWrapper != null) {
                    return _licenseWrapper.CheckClockRollback();
                }
                return false;
            }
        }

        public string SerialNumber {
            get { return _licenseWrapper.SerialID; }
        }

        /// <summary>
        /// Returns a status word. "invalidpack" means the serial could not be read, the list could
        /// not be translated or the wrapper rejected it. "invalidsn" means the package serial
        /// differs from this wrapper's. "nochange" means the entries equal the current ones.
        /// "success" means the entries were replaced and the pool rebuilt, which drops all current
        /// seat claims.
        /// </summary>
        public string UpgradeLicenses(string text) {
            using (var upgrader = new UpgradePackager()) {
                var serialNumber = "";
                IList<LicenseEntry> upgradeLicenseList;
                try {
                    serialNumber = upgrader.GetSerialNumberFromUpgradePackage(text);
                } catch (Exception e) {
                    _log.Warn("Unable to determine serial number from license package.", e);
                    return "invalidpack";
                }
                _log.InfoFormat("Apply upgrade package with serial number {0:X} to dongle with serial number {1:X}.",
                                serialNumber, SerialNumber);
                try {
                    VerifySerialNumber(serialNumber);
                } catch (Exception) {
                    return "invalidsn";
                }
                try {
                    upgradeLicenseList = upgrader.TranslateUpgradeList(text);
                } catch (Exception e) {
                    _log.Warn("Unable to translate upgrade list.", e);
                    return "invalidpack";
                }
                try {
                    DoPackageContentsDiffer(upgradeLicenseList);
                }
                catch(Exception e) { 
                    _log.Warn("No changes", e);
                    return "nochange";
                }
                try {
                    _licenseWrapper.UpdateLicenseEntries(upgradeLicenseList);
                }
                catch(Exception e) {
                    _log.Warn("Unable to upgrade licenses.", e);
                    return "invalidpack";
                }
                // do a proper init
                ClearLicensePool();
                InitLicensePool();
            }
            return "success";
        }

        /// <summary>
        /// Signals "no change" by throwing and returns normally when anything differs. It throws
        /// only when the counts are equal and every entry is equal by index through
        /// LicenseEntry.Equals; a null current list counts as different.
        /// </summary>
        private void DoPackageContentsDiffer(IList<LicenseEntry> upgradeLicenseEntries) {
            if(LicenseEntryList == null) { // no point checking
                return;
            }
            if(upgradeLicenseEntries.Count() != LicenseEntryList.Count) { // different lengths = different contents
                return;
            }
            for (int index = 0; index < upgradeLicenseEntries.Count(); index++) {
                if (!upgradeLicenseEntries[index].Equals(LicenseEntryList[index]))
                    // any index where they differ, they aren't the same
                    return;
            }
            throw new Exception("There are no license entry changes. License upgrade package ignored.");
        }

        /// <summary>
        /// Unlike UpgradeLicenses, takes an encrypted hex package and decodes it first. Returns
        /// true on a count difference or any per-index difference, including when no entries are
        /// loaded and the package is non-empty. Any exception gives false.
        /// </summary>
        public bool AreThereAnyLicenseChanges(string encryptedLicensePackage) {
            try {
                using (var upgrader = new UpgradePackager()) {
                    var upgradeLicenseEntries =
                        upgrader.TranslateUpgradeList(HexEncoder.DecryptAndDecode(encryptedLicensePackage));
                    if (upgradeLicenseEntries == null) {
                        _log.Warn("Upgrade package is empty.");
                        return false;
                    }
                    if (LicenseEntryList != null && upgradeLicenseEntries.Count() != LicenseEntryList.Count) {
                        _log.Info("package contents have changed.");
                        return true;
                    }
                    for (int index = 0; index < upgradeLicenseEntries.Count(); index++) {
                        if (LicenseEntryList == null || !upgradeLicenseEntries[index].Equals(LicenseEntryList[index])) {
                            _log.Info("Package cotents differ");
                            return true;
                        }
                    }
                }
            } catch (Exception e) {
                _log.Warn("no dice", e);
                _log.Warn(encryptedLicensePackage);
                return false;
            }
            return false;
        }

        /// <summary>
        /// Exact string comparison against the wrapper's SerialID; a mismatch is logged and thrown,
        /// and UpgradeLicenses maps it to "invalidsn".
        /// </summary>
        private void VerifySerialNumber(string upgradeSerialNumber) {
            if (upgradeSerialNumber != SerialNumber) {
                _log.WarnFormat("An attempt was made to apply upgrade package with serial number {0:X} to dongle with serial number {1:X}.",
                                upgradeSerialNumber, SerialNumber);
                throw new DongleSerialNumberException(string.Format("Serial number in upgrade package ({0:X}) does not match serial number of connected dongle ({1:X}).", upgradeSerialNumber, SerialNumber));
            }
        }
    }
}
