/*
 * Names two command kinds: a license request and a query for all seat information.
 */
namespace LicenseWrapper
{
    public enum ECmdType
    {
        REQUEST,
        ALL_SEAT_INFO
    }
}
