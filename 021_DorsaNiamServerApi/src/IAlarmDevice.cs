namespace DorsaNia.mServer.Api
{
    /// <summary>
    /// marks an alarm panel IP or serial device - this is how we mark our alarm panel
    /// driver that it it COM or IP based
    /// </summary>
    public interface IAlarmDevice
    {
        /// <summary>
        /// prep the latest PARTITION and ZONE status for dispatch to the alarm panel.
        /// </summary>
        void PrepStatus(SPartitionInfo[] partitions, SZoneInfo[] zones);
    }
}
