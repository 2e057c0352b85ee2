/*
 * One claimable license slot: an empty Uid marks it free, and EntryInd ties it to its source
 * entry.
 */
using System;

namespace LicenseWrapper {
    public class LicenseSeat {

        public UInt16 LicenseType { get; set; }
        public DateTime ExpirationDate { get; set; }
        public String Uid { get; set; }
        public DateTime TimeOut { get; set; }
        public UInt16 EntryInd { get; set; }

        public LicenseSeat() {
            Uid = String.Empty;
        }

    }
}
