/*
 * Static helpers that format one value per line for the body of a JavaScript array or object
 * literal: a two-space indent, a trailing comma unless isLast is set, and a CRLF line ending.
 */
#region Includes

using System;
using DorsaNia.mHome.Api;
using DorsaNia.mServer.Api;
using TriggerPair = System.Collections.Generic.KeyValuePair<long, DorsaNia.mHome.Api.BaseTrigger>;

#endregion

namespace DorsaNia.mServer.Lib
{
    internal class JSFormatter
    {
        internal static string PrepLineTxt(object objVar, bool isLast)
        {
            try
            {
                // A null value throws on ToString and is written as an empty quoted string ''.
                return string.Format("  '{0}'{1}\r\n", objVar.ToString(), isLast ? string.Empty : ",");
            }
            catch (NullReferenceException)
            { return string.Format("  '{0}'{1}\r\n", string.Empty, isLast ? string.Empty : ","); }
        }

        internal static string PrepLineVal(object objVar, bool isLast)
        {
            try
            {
                if (objVar is bool)
                {
                    // Booleans are lowercased to true or false as JavaScript expects.
                    return string.Format("  {0}{1}\r\n", objVar.ToString().ToLower(), isLast ? string.Empty : ",");
                }
                return string.Format("  {0}{1}\r\n", objVar.ToString(), isLast ? string.Empty : ",");
            }
            catch (NullReferenceException)
            { return string.Format("  {0}{1}\r\n", string.Empty, isLast ? string.Empty : ","); }
        }

        internal static string PrepLineHex(int intVar, bool isLast)
        {
            return PrepLineHex((long) intVar, isLast);
        }

        internal static string PrepLineHex(uint intVar, bool isLast)
        {
            return PrepLineHex((long) intVar, isLast);
        }

        internal static string PrepLineHex(long intVar, bool isLast)
        {
            // Lowercase hex without padding, e.g. 255 gives "  0xff,"; a negative int is widened
            // to long first, so -1 prints as ffffffffffffffff.
            return string.Format("  0x{0:x}{1}\r\n", intVar, isLast ? string.Empty : ",");
        }
    }
}
