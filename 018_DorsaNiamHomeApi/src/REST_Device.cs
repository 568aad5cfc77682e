namespace DorsaNia.mHome.Api
{
    public enum ECameraRqStatus: ushort
    {
        /// <summary>
        /// the SP request has completed successfully
        /// </summary>
        SUCCESS = 0,
        /// <summary>
        /// the SP request failed
        /// </summary>
        FAIL,
        /// <summary>
        /// the SP request timed out
        /// </summary>
        TIMEOUT,
        /// <summary>
        /// the SP request has aborted due to some unspecified error condition
        /// </summary>
        ABORTED
    } //*** end of enum ECameraRqStatus ***//

    /// <summary>
    /// UNKNOWN is -1 so that zero stays OFF; members after OFF count up from 1.
    /// </summary>
    public enum EThermoSysMode: short
    {
        UNKNOWN = -1,
        OFF = 0,
        HEAT,
        COOL,
        AUTO
    } //*** end of enum EThermoSysMode ***//

    public enum EThermoSysState : short
    {
        /// <summary>
        /// IDLE takes 0, since it follows UNKNOWN at -1.
        /// </summary>
        UNKNOWN = -1,
        IDLE,
        HEAT,
        COOL
    } //*** end of ENUM EThermoSysState ***//

    public enum ETempSetPoint : short
    {
        UNKNOWN = -1,

        /// <summary>
        /// Members count up from 0 and can serve as array indexes.
        /// </summary>
        CURRENT_TEMP = 0,
        HEAT_SP,
        COOL_SP,
        CURRENT_SP,
        DELTA_SP,

        /// <summary>
        /// Not a set-point kind: it equals the number of real kinds, 5.
        /// </summary>
        MAX_ESETPOINT,
    } //*** end of enum ETempSetPoint ***//
} //*** end of namespace DorsaNia.mHome.Api ***//
