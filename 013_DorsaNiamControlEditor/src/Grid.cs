using System.Windows.Forms;

namespace DorsaNia.mControlEditor
{
    /// <summary>
    /// The editor's data grid for zones, devices and macros.
    /// </summary>
    public class Grid : DataGrid
    {
    }

    /// <summary>
    /// A text column for the editor's grids.
    /// </summary>
    public class CustomDataGridTextBoxColumn : DataGridTextBoxColumn
    {
    }
}
