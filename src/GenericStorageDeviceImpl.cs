/*
 * Implements the license wrapper with a removable USB drive acting as a dongle. License entries
 * are stored as encrypted, newline-separated "type,seats,expiry" lines in a licenseinfo file at
 * the dongle's root. The last access date is kept encrypted in a licenseinfotime file under the
 * machine-wide application data folder. Both files use a password made from a fixed prefix plus
 * the dongle serial, which is looked up in the DriveSerialNum snapshot by the volume name LICENSE,
 * or by drive letter during initialization. The constructor takes that snapshot and loads the last
 * access date, which CheckClockRollback compares against the clock; ResetDongleInfo retakes the
 * snapshot.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using LicenseUtilities;
using Utilities;
using LogManager = log4net.LogManager;

namespace LicenseWrapper
{
    public class GenericStorageDeviceImpl : ILicenseWrapper
    {

        /// <summary>
        /// Joined with the dongle serial to form the encryption password, so the password differs
        /// from one dongle serial to another.
        /// </summary>
        private static readonly string bog = "PLACEHOLDER_PASSWORD_PREFIX";
        /// <summary>
        /// Loaded at construction; only same-day checks in CheckClockRollback update it in memory.
        /// </summary>
        private DateTime _lastTimeAccessed;
        private DriveSerialNum _driveSerialNum;
        private readonly log4net.ILog _log = LogManager.GetLogger(typeof(GenericStorageDeviceImpl));

        public GenericStorageDeviceImpl()
        {
            _driveSerialNum = new DriveSerialNum();
            _lastTimeAccessed = GetLastDateOfLicenseAccess();
        }

        /// <summary>
        /// Initializes the first ready removable drive other than A:, B: or C:; the break stops
        /// after that single drive. A failure there is logged and rethrown. If no drive qualifies,
        /// nothing is written.
        /// </summary>
        public void InitializeDongle()
        {
            DriveInfo[] drives = DriveInfo.GetDrives();
            if (!drives.Any())
            {
                return;
            }

            foreach (DriveInfo drive in drives)
            {
                bool driveIsReady = drive.IsReady;
                _log.Info(drive.Name + " is ready: " + driveIsReady);
                if (driveIsReady)
                {
                    // DriveInfo.Name ends with a backslash, as in "E:\", so removing it gives "E:"
                    // for the comparisons and the lookup.
                    string driveLetter = drive.Name.Replace("\\", "");
                    if (!driveLetter.EqualsIgnoreCase("A:") && !driveLetter.EqualsIgnoreCase("B:") && !driveLetter.EqualsIgnoreCase("C:"))
                    {
                        _log.Info(drive.Name + " drive type: " + drive.DriveType);
                        if (drive.DriveType == DriveType.Removable)
                        {
                            try
                            {
                                InitializeDongle(driveLetter);
                            }
                            catch (Exception ex)
                            {
                                _log.Error("Unable to write license info file.", ex);
                                throw;
                            }

                            break;
                        }
                    }
                }
            }
        }

        public void InitializeDongle(string driveLetter)
        {
            _log.Info("Initializing dongle @ " + driveLetter);
            // First throws InvalidOperationException when no removable drive has this letter.
            var usb = DriveInfo.GetDrives().First(drive => drive.DriveType == DriveType.Removable && drive.Name.Replace("\\", "") == driveLetter);
            usb.VolumeLabel = "LICENSE";
            // The snapshot is retaken after relabelling so it carries the new LICENSE volume name
            // and this drive's serial.
            _driveSerialNum = new DriveSerialNum();

            string dateTimeInfo = StringUtils.ToEnglishDateTimeString(DateTime.Now) + Environment.NewLine;
            // The serial is found by drive letter here, matching the letter the caller passed.
            string encryptedDateTimeInfo = Encrypt(dateTimeInfo, driveLetter);
            _log.Info("Writing license info file");
            // The empty licenseinfo file marks the drive as a dongle, because CheckForDongle,
            // SerialID and DongleLicenseInfoPath all test for this file.
            File.WriteAllText(usb.RootDirectory + "\\licenseinfo", "");

            // write data to file
            _log.Info("Writing license info data");
            // The time file is written to the local machine folder, not to the dongle.
            File.WriteAllText(DongleLicenseTimeInfoFile, encryptedDateTimeInfo);
            _log.Info("Initializing dongle @ " + driveLetter + ": Success");
        }

        private string Encrypt(string toBeEncrypted)
        {
            // The overloads without a drive letter take the serial of the volume labelled LICENSE,
            // so they throw DongleNotFoundException when no such volume is in the snapshot.
            return AES_HMAC.SimpleEncryptWithPassword(toBeEncrypted, bog + DongleSerialID());
        }

        private string Encrypt(string toBeEncrypted, string driveLetter)
        {
            return AES_HMAC.SimpleEncryptWithPassword(toBeEncrypted, bog + DongleSerialID(driveLetter));
        }

        private string Decrypt(string toBeDecrypted)
        {
            return AES_HMAC.SimpleDecryptWithPassword(toBeDecrypted, bog + DongleSerialID());
        }

        private void ClearLicenseEntries()
        {
            File.WriteAllText(DongleLicenseInfoPath(), "");
        }

        /// <summary>
        /// Replaces every entry: the file is emptied first, then each entry is appended through its
        /// own read, decrypt, append and encrypt cycle.
        /// </summary>
        public void UpdateLicenseEntries(IList<LicenseEntry> licenseEntries)
        {
            ClearLicenseEntries();
            AddLicenseEntries(licenseEntries);
        }

        public bool CheckForDongle()
        {
            // Checks the live drives rather than the snapshot; drive.Name already ends with a
            // backslash, so the file name is appended directly.
            return DriveInfo.GetDrives().Where(drive => drive.DriveType == DriveType.Removable).Any(drive => File.Exists(drive.Name + "licenseinfo"));
        }

        public IList<LicenseEntry> GetLicenseList()
        {
            // Called outside the try block, so a missing dongle or a decrypt failure propagates to
            // the caller. Inside the try, each non-empty line is parsed as type,seats,expiry with
            // EntryInd set to its position. A bad line ends parsing with a warning, and the
            // entries parsed so far are returned.
            string licenseInfo = ReadDongleLicenseInfo();

            var licenseInfoList = new List<LicenseEntry>();
            try
            {
                _log.Info("License info data available: " + (licenseInfo != null && licenseInfo != "" ? "yes" : "no"));
                var licenseInfoStrings = StringUtils.Split(licenseInfo, Environment.NewLine, StringSplitOptions.RemoveEmptyEntries).ToList();
                for (ushort i = 0; i < licenseInfoStrings.Count; i++)
                {
                    string[] userTokens = licenseInfoStrings[i].Split(',');
                    var licenseInfoEntry = new LicenseEntry
                                               {
                                                   LicenseTypeId = StringUtils.ToUShort(userTokens[0]),
                                                   NumberOfSeats = StringUtils.ToUShort(userTokens[1]),
                                                   ExpirationDate = StringUtils.ToDateTimeEnglish(userTokens[2]),
                                                   EntryInd = i,
                                               };
                    licenseInfoList.Add(licenseInfoEntry);
                }
            }
            catch (Exception ex)
            {
                _log.Warn("Unable to retrieve licensing information.", ex);
            }

            return licenseInfoList;
        }

        public string SerialID
        {

            get
            {
                // Returns the serial of the first snapshot drive that has a licenseinfo file, or
                // "" if none has one. Unlike DongleSerialID, this lookup does not depend on the
                // volume label.
                foreach (USB_DeviceInfo device in _driveSerialNum.DeviceInfo)
                {
                    if (File.Exists(device.Drive + "\\licenseinfo"))
                    {
                        return device.SerialID;
                    }
                }

                return "";
            }
        }

        /// <summary>
        /// Adds a license entry to an existing license if there is enough space. 
        /// Or writes a license if no other licenses exist.
        /// </summary>
        /// <param name="newLicenseEntry">the license entry to add</param>
        public void AddLicenseEntry(LicenseEntry newLicenseEntry)
        {
            // Appending means rewriting the whole file: the full decrypted text is read, a line
            // such as "3,10,<expiry>" plus a newline is added, and everything is encrypted again.
            string licenseInfo = ReadDongleLicenseInfo();

            licenseInfo += newLicenseEntry.LicenseTypeId + ",";
            licenseInfo += newLicenseEntry.NumberOfSeats + ",";
            licenseInfo += StringUtils.ToEnglishDateTimeString(newLicenseEntry.ExpirationDate);
            licenseInfo += Environment.NewLine;

            WriteStringToDongle(licenseInfo);
        }

        /// <summary>
        /// Writes the <paramref name="licenseInfo"/> string to the license file
        /// on the dongle. This overwrites anything that previously existed.
        /// </summary>
        /// <param name="licenseInfo">license info</param>
        private void WriteStringToDongle(string licenseInfo)
        {
            // The text is encrypted as one block, so each write replaces the entire file.
            File.WriteAllText(DongleLicenseInfoPath(), Encrypt(licenseInfo));
        }


        /// <summary>
        /// Reads the license file from the dongle
        /// </summary>
        /// <returns>contents of the license file</returns>
        private string ReadDongleLicenseInfo()
        {
            var licenseInfo = File.ReadAllText(DongleLicenseInfoPath());
            // An empty file, as left by InitializeDongle or ClearLicenseEntries, is returned as ""
            // without decrypting.
            if (string.IsNullOrEmpty(licenseInfo))
            {
                _log.Info("License null or empty");
                return "";
            }

            return Decrypt(licenseInfo);
        }

        /// <summary>
        /// Returns the full path of the license file on the dongle.
        /// DriveSerialNum class must be instantiated
        /// </summary>
        /// <returns>the licenses file</returns>
        private string DongleLicenseInfoPath()
        {
            // The first snapshot drive that holds licenseinfo is used; if none does,
            // DongleNotFoundException is thrown.
            foreach (USB_DeviceInfo device in _driveSerialNum.DeviceInfo)
            {
                if (File.Exists(device.Drive + "\\licenseinfo"))
                {
                    _log.Info("License found @ \"" + device.Drive + "\"");
                    return device.Drive + "\\licenseinfo";
                }
            }

            throw new DongleNotFoundException();
        }


        /// <summary>
        /// Writes the last license check time and date to the license time file
        /// </summary>
        /// <param name="licenseTimeInfo"></param>
        private void WriteTimeStringToDongle(string licenseTimeInfo)
        {
            File.WriteAllText(DongleLicenseTimeInfoFile, Encrypt(licenseTimeInfo));
        }

        /// <summary>
        /// Reads the last license check time and date from the license time file
        /// </summary>
        private string ReadDongleLicenseTimeInfo()
        {
            if (!File.Exists(DongleLicenseTimeInfoFile))
            {
                // A missing time file is created holding the current time, so the first read
                // returns the present moment.
                WriteTimeStringToDongle(StringUtils.ToEnglishDateTimeString(DateTime.Now));
            }

            var licenseTimeInfo = File.ReadAllText(DongleLicenseTimeInfoFile);

            //return decrypted license time string
            return Decrypt(licenseTimeInfo);
        }

        /// <summary>
        /// Returns the path for the Licenseinfotime file.
        /// </summary>
        private string DongleLicenseTimeInfoPath
        {
            get
            {
                // The directory is created on each access if it is absent, so callers can read and
                // write the file without checking for it.
                string licenseInfoDirPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"AlraLio\Nucleos\LicenseServer");

                //Create license info dir if it does not exist.
                Directory.CreateDirectory(licenseInfoDirPath);

                return licenseInfoDirPath;

            }
        }
        private string DongleLicenseTimeInfoFile
        {
            get
            {
                return Path.Combine(DongleLicenseTimeInfoPath, "licenseinfotime");
            }
        }

        private string DongleDrivePath()
        {
            // Finds the drive whose volume name is LICENSE in the snapshot, or throws
            // DongleNotFoundException.
            foreach (USB_DeviceInfo usb_DI in _driveSerialNum.DeviceInfo)
            {
                if (usb_DI.VolumeName == "LICENSE")
                {
                    return usb_DI.Drive;
                }
            }

            throw new DongleNotFoundException();
        }

        private string DongleSerialID()
        {
            foreach (USB_DeviceInfo usb_DI in _driveSerialNum.DeviceInfo)
            {
                if (usb_DI.VolumeName == "LICENSE")
                {
                    _log.Info("DriveSerialID: " + usb_DI.SerialID);
                    return usb_DI.SerialID;
                }
            }

            throw new DongleNotFoundException();
        }

        private string DongleSerialID(string driveLetter)
        {
            foreach (USB_DeviceInfo usb_DI in _driveSerialNum.DeviceInfo)
            {
                // Backslashes are removed before comparing, so the caller's "E:" matches the
                // snapshot's drive string.
                if (usb_DI.Drive.Replace("\\", "") == driveLetter)
                {
                    return usb_DI.SerialID;
                }
            }

            throw new DongleNotFoundException();
        }

        /// <summary>
        /// Adds license entries to an existing license if there is enough space. 
        /// Or writes licenses if no other licenses exist.
        /// </summary>
        /// <param name="licenseEntries">the license entries to add</param>
        public void AddLicenseEntries(IEnumerable<LicenseEntry> licenseEntries)
        {
            foreach (LicenseEntry newLicenseEntry in licenseEntries)
            {
                AddLicenseEntry(newLicenseEntry);
            }
        }

        public void DeleteLicenseEntry(LicenseEntry licenseEntry)
        {
            // Throws NotSupportedException; UpdateLicenseEntries can rewrite the full set instead.
            throw new NotSupportedException();
        }


        public bool CheckClockRollback()
        {
            // Compares calendar dates only. If the stored day is day 10 and today is day 9, it
            // returns true. If today is also day 10, the time is refreshed in memory. If today is
            // day 11, the current time is written to the time file and false is returned, while
            // the in-memory time stays unchanged.
            DateTime currentDate = DateTime.Now;

            if (currentDate.Date < _lastTimeAccessed.Date)
            {
                //clock rollback detected
                return true;
            }

            if (currentDate.Date == _lastTimeAccessed.Date)
            {
                _lastTimeAccessed = currentDate; //update time of access to current time
                return false; //no clock rollback
            }

            //update the dongle with the latest date
            SetLastTimeLicenseAccessedOnDongle();

            return false; //no clock rollback
        }

        private void SetLastTimeLicenseAccessedOnDongle()
        {
            _log.Info("Setting last time accessed on dongle!");
            // Written in en-US format; GetLastAccessDateTimeFromDongle parses it with
            // StringUtils.ToDateTimeEnglish when the next instance is constructed.
            WriteTimeStringToDongle(DateTime.Now.ToString(CultureInfo.CreateSpecificCulture("en-US")));
        }


        /// <summary>
        /// Get the last license access time, or the current time if it is not available
        /// </summary>
        private DateTime GetLastDateOfLicenseAccess()
        {
            // Defaults to the current time, so after any failure, such as a decrypt or parse
            // error, the first rollback check sees the same day and reports no rollback.
            DateTime lastTimeUsed = DateTime.Now;
            try
            {
                lastTimeUsed = GetLastAccessDateTimeFromDongle();
            }
            catch (Exception ex)
            {
                _log.Warn("No system date found.", ex);
            }

            return lastTimeUsed;
        }

        private DateTime GetLastAccessDateTimeFromDongle()
        {
            var text = "";
            try
            {
                // A DongleNotFoundException here, raised when no LICENSE volume supplies the
                // password, is logged and leaves the text empty, which yields the current time.
                text = ReadDongleLicenseTimeInfo();
            }
            catch (DongleNotFoundException)
            {
                _log.Warn("Dongle date missing - may be corrupted.");
            }
            if (string.IsNullOrEmpty(text))
            {
                _log.Error("Unable to read calendar information from the license dongle.");
                return DateTime.Now;
            }

            return StringUtils.ToDateTimeEnglish(text);
        }

        public DateTime DongleTime
        {
            get
            {
                // Last access time as loaded at construction or refreshed by same-day rollback
                // checks.
                return _lastTimeAccessed;
            }
        }

        public void ResetDongleInfo()
        {
            // Retakes the WMI snapshot. This is needed after a dongle is inserted, removed or
            // relabelled, because the path and serial lookups read this snapshot.
            _driveSerialNum = new DriveSerialNum();
        }



    }
}
