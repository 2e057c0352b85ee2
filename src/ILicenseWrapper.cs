/*
 * Declares the dongle access contract that a license pool uses. It covers reading, replacing and
 * adding license entries, checking that a dongle is present, detecting a clock rollback, and
 * exposing the serial id and last access time. SecureDongleXLicenseImpl and SimulatedDongleImpl
 * implement it.
 */
using System;
using System.Collections.Generic;
using LicenseUtilities;

namespace LicenseWrapper
{
    public interface ILicenseWrapper
    {
        void InitializeDongle();

        void InitializeDongle(string driveLetter);

        void UpdateLicenseEntries(IList<LicenseEntry> licenseEntries);

        bool CheckForDongle();

        IList<LicenseEntry> GetLicenseList();

        string SerialID { get; }

        void AddLicenseEntry(LicenseEntry newLicenseEntry);

        void AddLicenseEntries(IEnumerable<LicenseEntry> licenseEntries);

        void DeleteLicenseEntry(LicenseEntry licenseEntry);

        bool CheckClockRollback();

        DateTime DongleTime { get; }

        void ResetDongleInfo();
    }
}
