/*
 * Stands in for a dongle without hardware. Every member throws NotSupportedException except
 * SerialID and DongleTime. DongleTime reports the current clock on each read instead of a stored
 * date. SerialID is a plain auto-property that nothing here assigns, so it stays null unless a
 * caller sets it. The class is internal, so only code in this assembly can create it.
 */
using System;
using System.Collections.Generic;
using LicenseUtilities;

namespace LicenseWrapper
{
    class SimulatedDongleImpl : ILicenseWrapper
    {
        public void InitializeDongle()
        {
            throw new NotSupportedException();
        }

        public void InitializeDongle(string driveLetter)
        {
            throw new NotSupportedException();
        }

        public void UpdateLicenseEntries(IList<LicenseEntry> licenseEntries)
        {
            throw new NotSupportedException();
        }

        public bool CheckForDongle()
        {
            throw new NotSupportedException();
        }

        public IList<LicenseEntry> GetLicenseList()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Nothing in this class sets it, so it is null until a caller assigns a value.
        /// </summary>
        public string SerialID { get; set; }

        public void AddLicenseEntry(LicenseEntry newLicenseEntry)
        {
            throw new NotSupportedException();
        }

        public void AddLicenseEntries(IEnumerable<LicenseEntry> licenseEntries)
        {
            throw new NotSupportedException();
        }

        public void DeleteLicenseEntry(LicenseEntry licenseEntry)
        {
            throw new NotSupportedException();
        }

        public bool CheckClockRollback()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Read fresh on each access, so this time never lags behind the system clock.
        /// </summary>
        public DateTime DongleTime
        {
            get
            {
                return DateTime.Now;
            }
        }

        public void ResetDongleInfo()
        {
            throw new NotSupportedException();
        }
    }
}
