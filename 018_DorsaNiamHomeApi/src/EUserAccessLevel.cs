using System.Resources;

namespace DorsaNia.mHome.Api
{
    /// <summary>
    /// user access control enumeration
    /// </summary>
    public enum EUserAccessLevel
    {
        /// <summary>
        /// Values rise with privilege from Deny (0) to Builltin (4), so levels can be compared
        /// numerically.
        /// </summary>
        Deny      = 0x00, Guest  = 0x01, User = 0x02, Admin = 0x03, Builltin = 0x04,
    }
}
