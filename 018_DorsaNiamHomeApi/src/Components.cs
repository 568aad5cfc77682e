/*
 * Lists component kinds and comparison operators. Each operator carries its symbol through
 * EnumDescription, which EnumDescriptionAttribute.GetEnumDescription reads back. For example, LE
 * yields "<=".
 */
using System.Xml.Serialization;
using System.ComponentModel;
using System.Security.Permissions;

namespace DorsaNia.mHome.Api
{
    #region Component enums
    public enum EComponentType
    {
        TEXT = 0,
        NUM = 1,
        CHECK = 2,
        LIST = 3,
        DEVLIST = 4,
        Static = 5,
        RegExpBinaryList = 6
    }

    public enum EComparisonOp
    {
        [EnumDescription("=")]  EQ,
        [EnumDescription("!=")] NE,
        [EnumDescription("<")]  LT,
        [EnumDescription("<=")] LE,
        [EnumDescription(">")]  GT,
        [EnumDescription(">=")] GE,
    }
    #endregion

}//namespace DorsaNia
