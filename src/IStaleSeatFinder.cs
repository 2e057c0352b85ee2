/*
 * Single-operation contract that StaleSeatFinder implements to release expired seats.
 */
namespace LicenseWrapper
{
    public interface IStaleSeatFinder
    {
        void FreeStaleSeats();
    }
}
