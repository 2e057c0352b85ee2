/*
 * Keeps license entries and a last-access time in two files under a folder in the machine-wide
 * application data directory. Each file is encrypted with a password made from a fixed prefix plus
 * the machine's hardware ID. The constructor reads that ID first, because every encrypt and
 * decrypt call needs it, and then loads the stored access time. Entries are stored as lines of
 * "type,seats,expiry" text, and adding an entry rewrites the whole encrypted file.
 * CheckClockRollback compares today against the stored access date to detect a clock set
 * backwards.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using LicenseUtilities;
using Utilities;

namespace LicenseWrapper {
    public class HWLicenseImpl : ILicenseWrapper {

        /// <summary>
        /// Date of the last license access. It is loaded once in the constructor, updated by
        /// CheckClockRollback and exposed as DongleTime, so the pool's expiry checks use it instead
        /// of the system clock.
        /// </summary>
        private DateTime _lastTimeAccessed;
        private readonly log4net.ILog _log = log4net.LogManager.GetLogger(typeof (HWLicenseImpl));
        // Prefixed to the hardware ID to form the password for encrypting the license files.
        private static readonly string KeyPrefix = "PLACEHOLDER_KEY_PREFIX";
        /// <summary>
        /// Hardware ID read once at construction. It serves both as SerialID and as the password
        /// suffix, so it must be set before any file is read.
        /// </summary>
        private string _hwIdValue;

        public HWLicenseImpl() {
            _hwIdValue = HWIdGen.Value();
            // Must follow the ID assignment, because reading the time file decrypts with the
            // hardware ID. If that file is absent, it is created with the current time.
            _lastTimeAccessed = GetLastDateOfLicenseAccess();
        }
        
        #region LicenseWrapper Members

        /// <summary>
        /// The entries file becomes empty, which ReadDongleLicenseInfo treats as no licenses
        /// without decrypting, and the time file gets the current time. Each write is caught and
        /// logged on its own, so a failure on the first still lets the second run.
        /// </summary>
        public void InitializeDongle() {
            var stringToWrite = StringUtils.ToEnglishDateTimeString(DateTime.Now) + Environment.NewLine;
            var encStringToWrite = Encrypt(stringToWrite);
            try {
                File.WriteAllText(DongleLicenseInfoPath(), "");
            } catch (Exception e) {
                _log.Error("Unable to write license info file.", e);
            }
            try {
                File.WriteAllText(DongleLicenseTimeInfoPath(), encStringToWrite);
            } catch (Exception e) {
                _log.Error("Unable to write license info time file.", e);
            }
        }

        public void InitializeDongle(string driveLetter) {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Decrypt builds the identical password, so it can read back only what was written with
        /// the same hardware ID.
        /// </summary>
        private string Encrypt(string toBeEncrypted) {
            var key = KeyPrefix + DongleSerialID();
            return AES_HMAC.SimpleEncryptWithPassword(toBeEncrypted, key);
        }

        private string Decrypt(string toBeDecrypted) {
            var key = KeyPrefix + DongleSerialID();

            return AES_HMAC.SimpleDecryptWithPassword(toBeDecrypted, key);
        }

        /// <summary>
        /// Writes an empty, unencrypted file; ReadDongleLicenseInfo returns "" for it instead of
        /// decrypting.
        /// </summary>
        private void ClearLicenseEntries() {
            File.WriteAllText(DongleLicenseInfoPath(), "");
        }

        /// <summary>
        /// Replaces rather than merges. The file is emptied, then each entry is appended in order,
        /// and that line order later becomes each entry's EntryInd.
        /// </summary>
        public void UpdateLicenseEntries(IList<LicenseEntry> licenseEntries) {
            ClearLicenseEntries();
            AddLicenseEntries(licenseEntries);
        }

        /// <summary>
        /// No device is probed: presence is reported as true on every call.
        /// </summary>
        public bool CheckForDongle() {
            return true;
        }

        /// <summary>
        /// Each non-empty line is split on commas into type, seat count and expiry, and the
        /// zero-based line number becomes EntryInd, which links seats back to their entry. A parse
        /// error is logged and the entries read before it are returned, so a bad line truncates the
        /// list instead of throwing.
        /// </summary>
        public IList<LicenseEntry> GetLicenseList() {
            // Outside the try block, so a missing or unreadable entries file propagates to the
            // caller instead of giving an empty list.
            var licenseInfo = ReadDongleLicenseInfo();
            var licenseEntries = new List<LicenseEntry>();

            try {
                _log.Info("License info data available: " + (licenseInfo!="" && licenseInfo!=null ? "yes" : "no"));
                var licenseLines = StringUtils.Split(licenseInfo, Environment.NewLine,
                                           StringSplitOptions.RemoveEmptyEntries).ToList();
                for (ushort licenseIndex = 0; licenseIndex < licenseLines.Count; licenseIndex++) {
                    var licenseParameters = licenseLines[licenseIndex].Split(','); 
                    var license = new LicenseEntry {
                        LicenseTypeId = StringUtils.ToUShort(licenseParameters[0]),
                        NumberOfSeats = StringUtils.ToUShort(licenseParameters[1]),
                        ExpirationDate = StringUtils.ToDateTimeEnglish(licenseParameters[2]),
                        EntryInd = licenseIndex
                    };
                    licenseEntries.Add(license);
                }
            } catch (Exception e) {
                _log.Warn("Unable to retrieve licensing information.", e);
            }
            return licenseEntries;
        }

        public string SerialID {
            get { return _hwIdValue; }
        }

        /// <summary>
        /// Reads and decrypts the whole file, appends one line (for example "3,5," plus the expiry
        /// for type 3 with 5 seats), then re-encrypts everything. Adding N entries therefore costs
        /// N full read-and-write cycles.
        /// </summary>
        public void AddLicenseEntry(LicenseEntry newLicenseEntry) {
            string licenseInfo = ReadDongleLicenseInfo();

            licenseInfo += newLicenseEntry.LicenseTypeId + ",";
            licenseInfo += newLicenseEntry.NumberOfSeats + ",";
            licenseInfo += StringUtils.ToEnglishDateTimeString(newLicenseEntry.ExpirationDate);
            licenseInfo += Environment.NewLine;

            WriteStringToDongle(licenseInfo);
        }

        private void WriteStringToDongle(string licenseInfo) {
            File.WriteAllText(DongleLicenseInfoPath(), Encrypt(licenseInfo));
        }

        private string ReadDongleLicenseInfo() {
            string license = File.ReadAllText(DongleLicenseInfoPath());
            if(string.IsNullOrEmpty(license)) {
                _log.Info("License null or empty");
                return "";
            }
            return Decrypt(license);
        }

        private void WriteTimeStringToDongle(string licenseTimeInfo) {
            File.WriteAllText(DongleLicenseTimeInfoPath(), Encrypt(licenseTimeInfo));
        }

        /// <summary>
        /// Creates the time file with the current time when it is absent, so the first read on a
        /// new machine yields now instead of failing.
        /// </summary>
        private string ReadDongleLicenseTimeInfo() {
            var dongleLicenseInfoPath = DongleLicenseTimeInfoPath();
            if (!File.Exists(dongleLicenseInfoPath)) {
                WriteTimeStringToDongle(StringUtils.ToEnglishDateTimeString(DateTime.Now));
            }
            string license = File.ReadAllText(dongleLicenseInfoPath);
            return Decrypt(license);
        }

        /// <summary>
        /// Creates the folder on every access so the file writes never fail for a missing
        /// directory; CreateDirectory does nothing when the folder already exists.
        /// </summary>
        private string NucleosInfoPath {
            get {
                var licPath = Path.Combine(
                    Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                        "AlraLio"), "Nucleos");
                Directory.CreateDirectory(licPath);

                return licPath;
            }
        }

        private string DongleLicenseInfoPath() {
            return Path.Combine(NucleosInfoPath, "lo");
        }

        private string DongleLicenseTimeInfoPath() {
            return Path.Combine(NucleosInfoPath, "lt");
        }

        private string DongleSerialID() {
            return _hwIdValue;
        }
        #endregion

        public void AddLicenseEntries(IEnumerable<LicenseEntry> licenseEntries) {
            foreach (var licenseEntry in licenseEntries) {
                AddLicenseEntry(licenseEntry);
            }
        }

        public void DeleteLicenseEntry(LicenseEntry licenseEntry) {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Returns true only when today's date is before the stored date. Example with a stored
        /// date of the 10th: on the 9th it returns true; on the 10th the in-memory time moves
        /// forward but nothing is written; on the 12th the current time is written to the file,
        /// while _lastTimeAccessed keeps the 10th until the next construction.
        /// </summary>
        public bool CheckClockRollback() {
            var today = DateTime.Now;
            if(today.Date < _lastTimeAccessed.Date) {
                return true; //dongle time is later than the system date, so clock has been rolled back
            }
            if(today.Date == _lastTimeAccessed.Date) {
                // time hasn't changed, but more recent time, just set lastTime and return
                _lastTimeAccessed = today;
                return false;
            }
            // time is later that last timeaccessed, dongle system clock time is out of date.
            SetLastTimeLicenseAccessedOnDongle();
            return false;
        }

        private void SetLastTimeLicenseAccessedOnDongle() {
            _log.Info("Setting last time accessed on dongle!");
            // A fixed en-US culture keeps the stored text independent of the machine's regional
            // settings.
            WriteTimeStringToDongle(DateTime.Now.ToString(CultureInfo.CreateSpecificCulture("en-US")));
        }

        /// <summary>
        /// Any exception while reading or parsing the time falls back to now, so CheckClockRollback
        /// reports no rollback on that run.
        /// </summary>
        private DateTime GetLastDateOfLicenseAccess() {
            DateTime lastTimeAccessed = DateTime.Now;
            try {
                lastTimeAccessed = GetLastAccessDateTimeFromDongle();
            } catch (Exception e) {
                //assume that no date has been stored yet, return the default date.
                _log.Warn("No system date found.", e);
            }
            return lastTimeAccessed;
        }

        /// <summary>
        /// Only DongleNotFoundException is caught here; other read or decryption errors go up to
        /// GetLastDateOfLicenseAccess. An empty decrypted string also yields now.
        /// </summary>
        private DateTime GetLastAccessDateTimeFromDongle() {
            string dateString = "";
            try {
                dateString = ReadDongleLicenseTimeInfo();
            }
            catch (DongleNotFoundException) {
                _log.Warn("Dongle date missing - may be corrupted.");
            }
            if(string.IsNullOrEmpty(dateString)) {
                _log.Error("Unable to read calendar information from the license dongle.");
                return DateTime.Now;
            }
            return StringUtils.ToDateTimeEnglish(dateString);
        }

        public DateTime DongleTime 
        {
            get { return _lastTimeAccessed; }
        }

        public void ResetDongleInfo() {
            //does nothing.
        }
    }
}
