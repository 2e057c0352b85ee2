/*
 * Possible outcomes of a license request. Numbering starts at 1, so the default value 0 matches no
 * member.
 */
namespace LicenseWrapper
{
    public enum ERequestResult
    {
        GRANTED = 1,
        DENIED,
        EXPIRED
    }
}
