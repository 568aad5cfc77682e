namespace DorsaNia.mServer.Api {
  /// <summary>
  /// marks an IR receiver - only one IR receiver exists perd mServer instance and it can be a virtual one if running in zone mode
  /// </summary>
  public interface IIRDevice {
    /// <summary>
    /// Both readable and writable, unlike the comparison, which IsCloseToReceived performs
    /// internally.
    /// </summary>
    string ReceivedCode { get;set;}
    /// <summary>
    /// a helper method to avoid the logic duplication when being used
    /// </summary>
    /// <param name="ccfCode">an available code defined in the corresponding 
    /// .CCF file</param>
    bool IsCloseToReceived(CcfIrCommand ccfCode);
  }
}
