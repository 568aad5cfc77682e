namespace DorsaNia.mControlEditor
{
    /// <summary>
    /// A panel that extends the device panel (camera, advanced dimmer options) and is blanked with
    /// the editor's other panels.
    /// </summary>
    public interface IPanelExtension
    {
        void ResetControls();
    }
}
