/*
 * Provides shared constants (sentinel IDs and levels, CR/LF bytes, XML line templates), a
 * process-wide millisecond stopwatch, small string helpers, case-insensitive string comparers and
 * a cached lookup of this machine's IP address. All members are static. The stopwatch starts when
 * the type is initialised. The IP address is resolved on first use and then reused.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace DorsaNia.mHome.Api
{
    /// <summary>
    /// Helper class with some constants, static methods, etc.
    /// </summary>
    public static class ApiUtil
    {
        /// <summary>
        /// Sentinel for an ID that does not refer to any record.
        /// </summary>
        public const int INVALID_ID = -999999;
        public const double INVALID_TEMPERATURE = -999.0;
        public const int UNKNOWN_LEVEL = -1;
        /// <summary>
        /// Shares the value -1 with UNKNOWN_LEVEL. On-levels run from MIN_ON_LEVEL 0 to
        /// MAX_ON_LEVEL 100 inclusive.
        /// </summary>
        public const int OFF_LEVEL = -1;
        public const int MIN_ON_LEVEL = 0;
        public const int MAX_ON_LEVEL = 100;

        public const byte CR = 13; //'\r'
        public const byte LF = 10; // '\n'
        /// <summary>
        /// The two-byte sequence 13,10 that ends a line.
        /// </summary>
        public static readonly byte[] CR_LF = new byte[] { CR, LF };

        public const char EMPTY_CHAR = '!';
        /// <summary>
        /// Convert.ToInt32 maps true to 1 and false to 0.
        /// </summary>
        public static readonly int true_int = Convert.ToInt32(true);
        public static readonly int false_int = Convert.ToInt32(false);

        /// <summary>
        /// {0} fills both the opening and closing tag and {1} the content, inserted as given. For
        /// example ("event-reason", "SHUTTING_DOWN") gives a tab,
        /// &lt;event-reason&gt;SHUTTING_DOWN&lt;/event-reason&gt; and a newline.
        /// </summary>
        public const string XML_ELEMENT_FMT = "\t<{0}>{1}</{0}>\n";
        public const string XML_ELEMENT_ATTR_FMT = "\t<{0} name='{1}' value='{2}' />\n";
        public const string XML_ELEMENT_ATTROBJ_FMT = "\t<{0} {1} />\n";
        public const string XML_ELEMENT_OPEN = "<{0}>\n";
        public const string XML_ELEMENT_CLOSE = "</{0}>\n";

        //************************************************************************
        #region Millisecond timer: StopWatch

        private static readonly Stopwatch _sw = Stopwatch.StartNew();

        /// <summary>
        /// Gets the total elapsed time measured by the current instance, in milliseconds.
        /// </summary>
        public static long ElapsedMilliseconds
        { get { return _sw.ElapsedMilliseconds; } }
        /// <summary>
        /// Gets the total elapsed time measured by the current instance, as timespan.
        /// </summary>
        public static TimeSpan ElapsedTimeSpan()
        { return _sw.Elapsed; }

        #endregion

        //************************************************************************
        #region Helpers
        public static string TruncateStr(string str2Trunc, int maxLen)
        {
            // Keeps at most maxLen characters: "hello" with 3 gives "hel", with 10 gives "hello".
            // A negative maxLen makes Substring throw, and a null string throws.
            return str2Trunc.Substring(0, Math.Min(str2Trunc.Length, maxLen));
        }

        public static string BoolToStr(bool var)
        {
            // bool.ToString gives "True"/"False"; lowering yields "true"/"false".
            return var.ToString().ToLower();
        }
        #endregion

        //************************************************************************

        #region Comparers
        private class CaselessComparer : IEqualityComparer<string>, IEqualityComparer
        {
            /// <summary>
            /// The single instance, created at type initialisation; the constructor is private.
            /// </summary>
            private static CaselessComparer _comparer = new CaselessComparer();
            private static CaseInsensitiveComparer _myComparer;

            public static CaselessComparer Comparer
            {
                get { return _comparer; }
            }

            private CaselessComparer()
            {
                // Sets the static comparer field from the constructor, which runs once for the
                // singleton.
                _myComparer = CaseInsensitiveComparer.DefaultInvariant;
            }

            //
            // IEqualityComparer
            public bool Equals(object x, object y)
            {
                // "ON" and "on" compare equal under the invariant-culture case-insensitive
                // comparer.
                return _myComparer.Compare(x, y) == 0;
            }
            public int GetHashCode(object obj)
            {
                // Upper-casing makes strings that differ only in case hash alike; a null obj
                // throws.
                return obj.ToString().ToUpper().GetHashCode();
            }
            //
            // IEqualityComparer<string>
            public bool Equals(string x, string y)
            {
                return String.Compare(x, y, StringComparison.InvariantCultureIgnoreCase) == 0;
            }
            public int GetHashCode(string obj)
            {
                // Upper-casing gives case variants the same hash, as Equals treats them as equal.
                return obj.ToUpper().GetHashCode();
            }
        }
        /// <summary>
        /// This property and NonGenCaseLessComparer return the same singleton, typed as the generic
        /// and non-generic interface.
        /// </summary>
        public static IEqualityComparer<string> CaseLessComparer
        {
            get { return CaselessComparer.Comparer; }
        }
        //
        public static IEqualityComparer NonGenCaseLessComparer
        { get { return CaselessComparer.Comparer; } }
        #endregion

        //************************************************************************

        private static IPAddress _ipa = null;

        public static string MachineIP
        {
            get
            {
                if (_ipa == null)
                {
                    IPHostEntry he = Dns.GetHostEntry(Dns.GetHostName());
                    _ipa = he.AddressList[0];
                    for (int i = 0; i < he.AddressList.Length; i++)
                    {
                        if (he.AddressList[i].AddressFamily == AddressFamily.InterNetwork)
                        {
                            _ipa = he.AddressList[i];
                            break;
                        }
                    }
                }
                return _ipa.ToString();
            }
        }
    }//eof ApiUtil
}//namespace
