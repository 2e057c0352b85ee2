/*
 * Equality compares all four properties, EntryInd included. Two entries for the same license that
 * sit at different positions in a list are therefore not equal. The tests rely on this when they
 * compare expected lists that give each entry its index. GetHashCode mixes the same four values,
 * so equal entries hash alike.
 */
using System;

namespace LicenseUtilities
{
    /// <summary>
    /// One license of a store: NumberOfSeats seats of type LicenseTypeId, valid until
    /// ExpirationDate. EntryInd is the entry's index in the store's list.
    /// </summary>
    public class LicenseEntry
    {
        public ushort LicenseTypeId { get; set; }
        public ushort NumberOfSeats { get; set; }
        /// <summary>
        /// The property is settable, so changing it, or any other property, after an entry is in a
        /// hashed collection changes its hash code.
        /// </summary>
        public ushort EntryInd { get; set; }
        public DateTime ExpirationDate { get; set; }

        protected bool Equals(LicenseEntry other)
        {
            return LicenseTypeId == other.LicenseTypeId && NumberOfSeats == other.NumberOfSeats && EntryInd == other.EntryInd && ExpirationDate == other.ExpirationDate;
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            // Comparing exact types means an instance of a subclass never equals a plain
            // LicenseEntry, even when all four values match.
            if (obj.GetType() != GetType()) return false;
            return Equals((LicenseEntry)obj);
        }

        public override int GetHashCode()
        {
            // Unchecked lets the multiplications by 397 wrap around instead of throwing when the
            // code is built with overflow checking.
            unchecked
            {
                int hashCode = LicenseTypeId.GetHashCode();
                hashCode = (hashCode * 397) ^ NumberOfSeats.GetHashCode();
                hashCode = (hashCode * 397) ^ EntryInd.GetHashCode();
                hashCode = (hashCode * 397) ^ ExpirationDate.GetHashCode();
                return hashCode;
            }
        }
    }
}
