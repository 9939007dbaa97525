// Stands in for Zalrevel.Moyo's serial number check (the maker's library, not served).
using System.Text.RegularExpressions;

namespace Zalrevel.Moyo
{
    /// <summary>
    /// A Moyo serial number in this stand-in is two upper-case letters followed by six digits,
    /// e.g. "MY123456".
    /// </summary>
    public static class MoyoSerialNumberValidator
    {
        private static readonly Regex SerialPattern = new Regex("^[A-Z]{2}[0-9]{6}$");

        public static bool IsValid(string moyoSerialNumber)
        {
            return moyoSerialNumber != null && SerialPattern.IsMatch(moyoSerialNumber);
        }
    }
}
