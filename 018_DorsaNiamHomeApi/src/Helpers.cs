using System;
using System.Net.Sockets;
using System.Reflection;

namespace DorsaNia.mHome.Api
{
    /// <summary>
    /// Implemented by objects which can render themselves as an XML element.
    /// </summary>
    public interface IToXmlStr
    {
        /// <summary>
        /// Name of the wrapping element that ToXml emits, so a reader can tell which object a
        /// fragment came from.
        /// </summary>
        string XmlElementName { get; }
        string ToXml();
    }

    /// <summary>
    /// Outcome of an HTTP request.
    /// </summary>
    public enum EHttpRqStatus
    {
        SUCCESS = 0, FAIL = 1, TIMEOUT = 2, ABORTED = 3
    }

    /// <summary>
    /// Attached to enum fields to carry a display text, as EComparisonOp does with "=" and "&lt;=".
    /// </summary>
    public class EnumDescriptionAttribute : Attribute
    {
        private string m_strDescription;

        //***********************************************************
        /// <summary>
        /// Retreive the Description property
        /// </summary>
        //***********************************************************
        public string Description
        {
            get { return m_strDescription; }
        }

        //***********************************************************
        /// <summary>
        /// Create a new instance of the EnumDescriptionAttribute class.
        /// </summary>
        /// <param name="strEnumDescription">
        /// The description to associate with an enum field.
        /// </param>
        //***********************************************************
        public EnumDescriptionAttribute(string strEnumDescription)
        {
            m_strDescription = strEnumDescription;
        }

        #region Workers
        //***********************************************************
        /// <summary>
        /// Retrieve the description associated with an enumerated type.
        /// </summary>
        /// <param name="enumObj">
        /// The source enum.
        /// </param>
        /// <returns>
        /// A string containing the text of the EnumDiscriptionAttribute.
        /// </returns>
        //***********************************************************
        public static String GetEnumDescription(Enum enumObj)
        {
            // Looks the field up by its ToString name, so a value that matches no declared member,
            // or a combination of flags, yields a null fieldInfo here.
            FieldInfo fieldInfo = enumObj.GetType().GetField(enumObj.ToString());
            object[] attribArray = fieldInfo.GetCustomAttributes(false);

            // A field with no attributes gives an empty description rather than null.
            if (attribArray.Length == 0)
            {
                return String.Empty;
            }
            else
            {
                // Only the first attribute is read; if it is some other attribute type, the "as"
                // cast gives null.
                EnumDescriptionAttribute attrib = attribArray[0] as EnumDescriptionAttribute;

                return attrib.Description;
            }
        }

        /// <summary>
        /// Same lookup as GetEnumDescription, but returns the attribute typed as T, or null when
        /// the field has none.
        /// </summary>
        public static T GetAttribute<T>(Enum enumObj) where T : EnumDescriptionAttribute
        {
            FieldInfo fieldInfo = enumObj.GetType().GetField(enumObj.ToString());
            object[] attribArray = fieldInfo.GetCustomAttributes(false);

            if (attribArray.Length == 0)
            {
                return null;
            }
            else
            {
                // A direct cast, so a first attribute of another type throws InvalidCastException
                // instead of returning null.
                T attrib = (T)attribArray[0];

                if (attrib != null)
                    return attrib;
                else
                    return null;
            }
        }
        #endregion
    }//class
}//namespace
