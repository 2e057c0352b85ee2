/*
 * Stores license entries and a last-access date on a SecureDongle X through the native SDX
 * library. Block 0 holds a two-byte entry count followed by 8-byte entries, each laid out as type
 * id, seat count, month, day and two-byte year. Block 4 holds the last-access date at offset 0 in
 * the same month, day, year layout. Every read or write runs Find, Open, the SDX call and then
 * Close, so no handle is kept between calls, and each Open refreshes SerialID. The constructor
 * reads block 4 once; after that, CheckClockRollback compares against that cached date and moves
 * it forward.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using log4net;
using LicenseUtilities;

namespace LicenseWrapper
{
    public class SecureDongleXLicenseImpl : ILicenseWrapper
    {
        #region Constructors

        public SecureDongleXLicenseImpl()
        {
            // SerialID stays "0" until an Open succeeds and replaces it with the hid the library
            // reports.
            SerialID = "0";
            // By default, last time accessed is set to the present time.
            // GetLastTimeLicenseAccessed checks if the date has been stored
            _lastTimeAccessed = GetLastTimeLicenseAccessed();
        }

        #endregion
        
        #region Fields

        /// <summary>
        /// Returns the number of dongles found; Find treats zero or a negative value as no dongle.
        /// </summary>
        [DllImport(libFilename)]
        private static extern int SDX_Find();

        /// <summary>
        /// Returns a handle, or a negative error code; hid is filled in by reference and becomes
        /// SerialID.
        /// </summary>
        [DllImport(libFilename)]
        private static extern int SDX_Open(int mode, int uid, ref int hid);

        /// <summary>
        /// Releases a handle from SDX_Open; each read and write closes its own handle before
        /// returning normally.
        /// </summary>
        [DllImport(libFilename)]
        private static extern void SDX_Close(int handle);

        // the second parm of the arg is the block number to of the block
        // to write to, not to be confused with the starting address
        // which is computed on the library side
        [DllImport(libFilename)]
        private static extern int SDX_Read(int handle, int blockIndex, byte[] buffer512);

        // the second parm of the arg is the block number to of the block
        // to write to, not to be confused with the starting address
        // which is computed on the library side
        [DllImport(libFilename)]
        private static extern int SDX_Write(int handle, int blockIndex, byte[] buffer512);

        [DllImport(libFilename)]
        private static extern int SDX_GetVersion(int handle);

        [DllImport(libFilename)]
        private static extern int SDX_Transform(int handle, int len, byte[] bufferData);

        [DllImport(libFilename)]
        private static extern int SDX_RSAEncrypt(int handle, int startIndex, string bufferData, ref int len,
                                                byte[] key512);

        [DllImport(libFilename)]
        private static extern int SDX_RSADecrypt(int handle, int startIndex, byte[] bufferData, ref int len,
                                                byte[] key512);

        private readonly ILog _log = LogManager.GetLogger(typeof (SecureDongleXLicenseImpl));

        #region Constants

        /// <summary>
        /// The SDX dongle library name for API access
        /// </summary>
        private const string libFilename = "SDX.dll";

        private const int HidMode = -1;
        
        /// <summary>
        /// Every SDX_Read and SDX_Write buffer has this size. With a 2-byte count and 8-byte
        /// entries, block 0 holds at most 63 entries (2 + 63*8 = 506). A 64th entry would need
        /// bytes up to 514, and Array.Copy throws.
        /// </summary>
        private const int SdxBlockSize = 512;
        private const int OffsetFactor = 100000;
        private const int MemReader = 87014;
        /// <summary>
        /// Entry layout: bytes 0-1 type id, 2-3 seat count, 4 month, 5 day, 6-7 year as a short.
        /// </summary>
        private const int NumBytesPerLicenseEntry = 8;

        /// <summary>
        /// The time of the last licese access or the last time the license
        /// server was opened.
        /// </summary>
        private DateTime _lastTimeAccessed;

        #endregion

        #endregion

        #region Properties

        /// <summary>
        /// Returns the cached date, not a fresh dongle read. It is set in the constructor and moved
        /// forward only by CheckClockRollback.
        /// </summary>
        public DateTime DongleTime
        {
            get
            {
                return _lastTimeAccessed;
            }
        }

        /// <summary>
        /// The uid argument that Open passes to SDX_Open, derived from OffsetFactor and MemReader
        /// and recomputed on each access.
        /// </summary>
        private static int BigValue
        {
            get
            {
                return (int) (OffsetFactor*-14867) - MemReader;
            }
        }
        
        #endregion

        #region Private Methods

        /// <summary>
        /// Lists the list of license entries available on the dongle
        /// </summary>
        /// <returns></returns>
        public IList<LicenseEntry> GetLicenseList()
        {
            // When no dongle is present, Find throws, and the catch logs the error and returns
            // this empty list.
            var result = new List<LicenseEntry>();

            // If find is successful, it will return the number of dongles
            try
            {
                if (Find() < 1)
                    return result;
            }
            catch (Exception)
            {
                _log.Error("Dongle not found.");
                return result;
            }

            // Errors from this read are not caught here and reach the caller.
            byte[] licenseRawBytes = ReadMemoryBlock(0);
            // The count is the first two bytes of block 0; a zero or negative count makes the loop
            // below run no times.
            short numEntries = BitConverter.ToInt16(licenseRawBytes, 0);

            _log.InfoFormat("{0} total licenese entries", numEntries);

            // One scratch buffer is reused for every entry; each entry's values are decoded before
            // the next copy overwrites it.
            var licEntryRawBytes = new byte[NumBytesPerLicenseEntry];
            // 8/4 = 2 skips the two-byte count, so entry k starts at 2 + 8k; entry 1, for example,
            // starts at byte 10.
            var offset = NumBytesPerLicenseEntry/4;

            for(ushort entryInd = 0; entryInd < numEntries; entryInd++)
            {
                // A count above 63 pushes the source range past byte 512, and Array.Copy throws.
                Array.Copy(licenseRawBytes, offset, licEntryRawBytes, 0,
                    NumBytesPerLicenseEntry);

                // The date comes from bytes 4-7 through GetByteCodedDate's default offset. Bytes
                // that form no valid date make the DateTime constructor throw.
                var entry = new LicenseEntry
                {
                    LicenseTypeId = BitConverter.ToUInt16(licEntryRawBytes, 0),
                    NumberOfSeats = BitConverter.ToUInt16(licEntryRawBytes, 2),
                    ExpirationDate = GetByteCodedDate(licEntryRawBytes),
                    EntryInd = entryInd
                };
                
                result.Add(entry);

                offset += NumBytesPerLicenseEntry;
            }

            return result;
        }
        
        public string SerialID { get; set; }

        /// <summary>
        /// Encodes an entry in the layout GetLicenseList decodes. For example, type id 3 with 10
        /// seats gives bytes 3,0,10,0 on a little-endian machine; month 6 and day 30 give bytes 4
        /// and 5 the values 6 and 30.
        /// </summary>
        private byte[] ConvertLicenseEntryToBytes(LicenseEntry licenseEntry)
        {
            var licEntryBytes = new byte[NumBytesPerLicenseEntry];
            Array.Copy(BitConverter.GetBytes(licenseEntry.LicenseTypeId), 0, licEntryBytes, 0, 2);
            Array.Copy(BitConverter.GetBytes(licenseEntry.NumberOfSeats), 0, licEntryBytes,
                2, 2);
            licEntryBytes[4] = (byte)licenseEntry.ExpirationDate.Month;
            licEntryBytes[5] = (byte)licenseEntry.ExpirationDate.Day;
            Array.Copy(BitConverter.GetBytes((short)licenseEntry.ExpirationDate.Year), 0, licEntryBytes,
                6, 2);
            return licEntryBytes;
        }


        /// <summary>
        /// Replaces block 0 with exactly the given entries. The existing block is not read, so
        /// earlier entries are dropped rather than appended to.
        /// </summary>
        public void AddLicenseEntries(IEnumerable<LicenseEntry> licenseEntries)
        {
            try
            {
                var bytes = new byte[SdxBlockSize];

                // Converts the input to an array once, so a lazy sequence is enumerated only once
                // for counting and writing.
                var newLicEnts = licenseEntries as LicenseEntry[] ?? licenseEntries.ToArray();
                // Count() is an int; only the first two bytes of its 4-byte encoding are copied.
                // On a little-endian machine those are the low half, which GetLicenseList reads
                // back as a short.
                Array.Copy(BitConverter.GetBytes(newLicEnts.Count()), bytes, 2);

                int i = 0;
                foreach (LicenseEntry licenseEntry in newLicEnts)
                {
                    int offset = 2 + (i*NumBytesPerLicenseEntry);
                    Array.Copy(ConvertLicenseEntryToBytes(licenseEntry), 0, bytes, offset, NumBytesPerLicenseEntry);
                    i++;
                }

                bool memoryWrittenSuccessfully = false;
                int numTimesTried = 0;
                while (!memoryWrittenSuccessfully)
                {
                    try
                    {
                        WriteMemoryBlock(0, bytes);
                        memoryWrittenSuccessfully = true;
                    }
                    catch (Exception exception)
                    {
                        _log.Error("Unable to write memory", exception);
                        
                        // The post-increment compares before counting, so the 102nd failed write
                        // rethrows. That is about 101 sleeps of 100 ms, roughly 10 seconds.
                        if (numTimesTried++ > 100)
                            throw;

                        System.Threading.Thread.Sleep(100);
                    }
                    
                }
            }
            catch (Exception e)
            {
                // Every failure, including the rethrown write error, reaches the caller wrapped in
                // this exception.
                throw new Exception("Unable to add new license entries.", e);
            }
        }
        
        /// <summary>
        /// Appends one entry by reading block 0, changing it and writing it back, so existing
        /// entries keep their places.
        /// </summary>
        public void AddLicenseEntry(LicenseEntry newLicenseEntry)
        {
            byte[] bytes = ReadMemoryBlock(0);

            short numEntries = BitConverter.ToInt16(bytes, 0);

            // A negative stored count is treated as an empty list.
            if(numEntries < 0)
                numEntries = 0;

            // Increment the number of license entries by 1
            Array.Copy(BitConverter.GetBytes(numEntries + 1), bytes, 2);

            // Offset to start where the next license entry will reside
            int offset = 2 + (numEntries*NumBytesPerLicenseEntry);

            // With 3 existing entries, the new one lands at 2 + 3*8 = 26 and the count becomes 4.
            // With 63 existing entries, offset 506 leaves too few bytes and Array.Copy throws.
            Array.Copy(ConvertLicenseEntryToBytes(newLicenseEntry), 0, bytes, offset, NumBytesPerLicenseEntry);

            // A single write with no retry, unlike AddLicenseEntries and UpdateLicenseEntries.
            WriteMemoryBlock(0, bytes);
        }
        
        public void DeleteLicenseEntry(LicenseEntry licenseEntry)
        {
        }

        /// <summary>
        /// True if there is an clock rollback.  Otherwise false.
        /// </summary>
        /// <returns></returns>
        public bool CheckClockRollback()
        {
            DateTime now = DateTime.Now;

            // If today's date is earlier than the last time license server 
            // was accessed, it means the user moved the clock back!
            if(now.Date < _lastTimeAccessed.Date)
                return true;

            // If they are the same date, they're not changed,
            // and therefore it's not a clock rollback.
            if (now.Date == _lastTimeAccessed.Date)
            {
                // Same day: only the cached value moves. Block 4 is not written and keeps the date
                // already stored.
                _lastTimeAccessed = now;
                return false;
            }

            // Otherwise, if today's date is later than the this format
            // then store the curren date.
            var bytes = new byte[512];

            // Block 4 uses the entry date layout but starts at offset 0, which is why
            // GetLastTimeLicenseAccessed passes offset 0.
            bytes[0] = (byte)now.Month;
            bytes[1] = (byte)now.Day;
            
            Array.Copy(BitConverter.GetBytes((short)now.Year), 0, bytes,
                2, 2);

            // If this write fails, the exception leaves _lastTimeAccessed unchanged.
            WriteMemoryBlock(4, bytes);

            _lastTimeAccessed = now;
            
            return false;
        }

        /// <summary>
        /// Falls back to the current time when the read fails or block 4 holds bytes that form no
        /// valid date, because the DateTime constructor's exception is caught below.
        /// </summary>
        private DateTime GetLastTimeLicenseAccessed()
        {
            var now = DateTime.Now;

            try
            {
                byte[] bytes = ReadMemoryBlock(4);

                if(bytes == null || bytes.Length < 4)
                    return now;

                return GetByteCodedDate(bytes, 0);
            }
            catch (Exception e)
            {
                _log.Warn("No system date found.", e);
            }
            
            return now;
        }

        /// <summary>
        /// Reads the month at offset, the day at offset + 1 and a short year at offset + 2. The
        /// default of 4 matches bytes 4-7 of an entry; out-of-range values make the DateTime
        /// constructor throw.
        /// </summary>
        private DateTime GetByteCodedDate(byte[] licenseEntryBytes, int offset = 4)
        {
            var month = licenseEntryBytes[offset + 0];
            var day = licenseEntryBytes[offset + 1];

            var expirationDate = new DateTime(BitConverter.ToInt16(licenseEntryBytes, offset + 2), month, day);
            return expirationDate;
        }

        void Close(int handle)
		{
			SDX_Close(handle);
		}

		/// <summary>
		/// Turns a count of zero or below into DongleNotFoundException, so callers get either a
		/// positive count or an exception.
		/// </summary>
		int Find()
		{
			int ndongles = SDX_Find();
			if (ndongles <= 0)
			    throw new DongleNotFoundException(string.Format("SDX Dongle not found: {0:X}", ndongles));
		    return ndongles;
		}

		/// <summary>
		/// Opens with mode 1 and the BigValue uid. A negative handle throws DongleInitException; on
		/// success SerialID is updated as a side effect.
		/// </summary>
		int Open()
		{
			var hid = 0;                        
			int handle = SDX_Open(1, BigValue, ref hid);
			if (handle < 0)
				throw new DongleInitException(string.Format("Error Opening SecureDongle X: {0:X}", handle));
		
			_log.DebugFormat("Open SecureDongle X: {0:X} - {1}", handle, hid);
			SerialID = hid.ToString();
		    return handle;
		}

        /// <summary>
        /// Each call runs Find and Open itself and returns a full 512-byte buffer; blockInd is a
        /// block number, not a byte address.
        /// </summary>
        public byte[] ReadMemoryBlock(int blockInd)
        {
            Find();
            int handle = Open();

            byte[] buffer = new byte[SdxBlockSize];
            
            int ret = SDX_Read(handle, blockInd, buffer);
            if (ret < 0)
                throw new Exception(string.Format("Error Reading data: {0:X}", ret));
            
            _log.DebugFormat("Successful read from block {0}", blockInd);
            
            Close(handle);
            return buffer;
        }

        public void ResetDongleInfo()
        {
        }

        /// <summary>
        /// This implementation does not support either InitializeDongle overload; both throw
        /// NotSupportedException.
        /// </summary>
        public void InitializeDongle()
        {
            throw new NotSupportedException();
        }

        public void InitializeDongle(string driveLetter)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Rewrites all of block 0 from the list. A null list writes 512 zero bytes, which
        /// GetLicenseList reads back as a count of 0.
        /// </summary>
        public void UpdateLicenseEntries(IList<LicenseEntry> licenseEntries)
        {
            var bytes = new byte[SdxBlockSize];

            if (licenseEntries != null)
            {
                // The count is cast to short to match the Int16 that GetLicenseList reads.
                Array.Copy(BitConverter.GetBytes((short) licenseEntries.Count), bytes, 2);
                // number of licenses to be written
                int offset = 2;
                foreach (var licenseEntry in licenseEntries)
                {
                    Array.Copy(ConvertLicenseEntryToBytes(licenseEntry), 0, bytes, offset, NumBytesPerLicenseEntry);
                    offset += NumBytesPerLicenseEntry;
                }
            }

            bool memoryWrittenSuccessfully = false;

            // Retries every 100 ms with no limit until a write succeeds; AddLicenseEntries gives
            // up after its limit.
            while(!memoryWrittenSuccessfully)
            {
                try
                {
                    WriteMemoryBlock(0, bytes);
                    memoryWrittenSuccessfully = true;
                }
                catch (Exception exception)
                {
                    _log.Error("Unable to write memory", exception);

                    System.Threading.Thread.Sleep(100);
                }
                
            }
        }

        /// <summary>
        /// Returns SDX_Write's result when it is not negative; a negative result is logged and
        /// thrown.
        /// </summary>
        int WriteMemoryBlock(int blockNum, byte[] bytes)
        {
            Find();
            int handle = Open();

            int ret = SDX_Write(handle, blockNum, bytes);
            if (ret < 0)
            {
                _log.Error(string.Format("Error Writing data: {0:X} {1} bytes", ret, bytes.Length));
                throw new Exception(string.Format("Error Writing data: {0:X}", ret));
            }

            _log.DebugFormat("Success writing '{0}' bytes to Block 0", bytes.Length);

            Close(handle);
            return ret;
        }

        /// <summary>
        /// Find throws when no dongle is present, so this returns true or raises
        /// DongleNotFoundException.
        /// </summary>
        public bool CheckForDongle()
        {
            int ndongles = Find();
            
            return ndongles > 0;
        }
        #endregion
    }
}
