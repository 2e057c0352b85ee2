using System;

namespace LicenseUtilities
{
    /// <summary>
    /// No license store (dongle or license drive) is present.
    /// </summary>
    public class DongleNotFoundException : Exception
    {
        public DongleNotFoundException()
        {
        }

        public DongleNotFoundException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// The dongle is present but could not be opened.
    /// </summary>
    public class DongleInitException : Exception
    {
        public DongleInitException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// An upgrade package was made for another dongle's serial number.
    /// </summary>
    public class DongleSerialNumberException : Exception
    {
        public DongleSerialNumberException(string message) : base(message)
        {
        }
    }
}
