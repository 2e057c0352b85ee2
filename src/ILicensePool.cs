/*
 * Declares the contract for a license pool. The pool keeps license entries and seats, which it
 * obtains through an ILicenseWrapper. It answers requests by id and license type, counts available
 * seats per type or per entry, and frees timed-out seats. It can also store, clear and restore its
 * state, and it applies license upgrades given as text.
 */
using System.Collections.Generic;
using LicenseUtilities;

namespace LicenseWrapper
{
    public interface ILicensePool
    {
        IList<LicenseEntry> LicenseEntryList { get; }

        int NumLicenses { get; }

        ILicenseWrapper LicenseWrapper { get; }

        IList<LicenseSeat> LicenseSeats { get; }

        void InitLicensePool();

        /// <summary>
        /// The answer is one of the ERequestResult values: granted, denied or expired.
        /// </summary>
        ERequestResult RequestLicense(string id, ushort licenseType);

        ushort NumAvailableLicensesForType(ushort licenseTypeNum);

        void CleanUpTimedOutSeats();

        ushort NumAvailableLicensesForEntry(LicenseEntry licenseEntry);

        bool IsDongleThere();
        
        void StoreLicenseState();

        void ClearLicensePool();

        void RestoreLicenseState();

        bool IsLicenseEntryExpired(LicenseEntry licenseEntry);

        bool IsLicenseServerLocked { get; }

        string SerialNumber { get;  }

        string UpgradeLicenses(string text);

        bool AreThereAnyLicenseChanges(string encryptedLicensePackage);
    }
}
