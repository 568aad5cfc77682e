using System.Xml.Serialization;

namespace DorsaNia.mHome.Api
{
    /// <summary>
    /// Configuration item access rights; level must match user's access level
    /// </summary>
    public enum ECfgItemAccess
    {
        /// <summary>
        /// Values are character codes, matching the char accessRight parameter of AddConfigItem.
        /// </summary>
        Master  = 'M', Installer   = 'I', Owner     = 'O', Guest  = 'G', Secret = 'S',
    }

    /// <summary>
    /// Configuration item data type
    /// </summary>
    public enum ECfgItemType
    {
        /// <summary>
        /// Character codes matching the dataType values "L", "T" and "B" described for
        /// AddConfigItem.
        /// </summary>
        Text = 'T', Long = 'L', Bool = 'B'
    }
    
    /// <summary>
    /// Configuration data group enumeration
    /// </summary>
    public enum ECfgGroup
    {
        /// <summary>
        /// Sequential group numbers, not flag bits, despite the hex notation.
        /// </summary>
        ModuleOpts  = 0x00000001, LoginData = 0x00000002, MyDetails = 0x00000003, 
        Preferences = 0x00000004, SunRiseSet = 0x00000005, UserSettings = 0x00000006,
    }

}
