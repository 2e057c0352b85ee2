/*
 * Frees seats whose TimeOut lies further in the past than a fixed number of minutes by clearing
 * their Uid. It changes the seat objects from the collection passed to the constructor, so the
 * caller sees the freed seats. The query is lazy, so the filter runs while the loop runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using log4net;

namespace LicenseWrapper
{
    public class StaleSeatFinder : IStaleSeatFinder
    {
        readonly IEnumerable<LicenseSeat> _licenseSeats;

        readonly TimeSpan _timeSpan;
        readonly ILog _log = LogManager.GetLogger(typeof(StaleSeatFinder));

        /// <summary>
        /// timeoutTime is minutes; with 5, a seat whose TimeOut was 6 minutes ago is freed, and one
        /// from 4 minutes ago is kept.
        /// </summary>
        public StaleSeatFinder(IEnumerable<LicenseSeat> licenseSeats, int timeoutTime)
        {
            _licenseSeats = licenseSeats;
            _timeSpan = new TimeSpan(0, timeoutTime, 0);
        }

        public void FreeStaleSeats()
        {
            // An empty Uid marks a seat as already free and skips it. The comparison is strict, so
            // a seat exactly at the time span is kept.
            var staleSeats = _licenseSeats.Where(seat => (seat.Uid != string.Empty) && (DateTime.Now - seat.TimeOut > _timeSpan));
            
            foreach (var staleSeat in staleSeats)
            {
                _log.Info(String.Format("Releasing state seat. {0} Seat Timeout: [{1}]  TimeSpan: [{2}]: ",staleSeat.Uid, staleSeat.TimeOut, _timeSpan));
                // Only a property changes, not the collection, so the ongoing enumeration is
                // unaffected.
                staleSeat.Uid = string.Empty;
            }
        }
    }
}
