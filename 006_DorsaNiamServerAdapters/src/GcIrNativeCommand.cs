/*
 * Converts infrared codes between two forms: a comma-separated text whose data may shorten
 * repeated pairs to the letters A to D, and the space-separated hexadecimal CCF form. Either
 * constructor produces the expanded data, a decimal comma list that getEquivalentCCF and
 * getIrXmitStr both read. Only the string constructor keeps the prefix and raw data that ToString
 * writes back. Scratch builders come from BuffersManager and are returned in finally blocks.
 */
using System;
using DorsaNia.mHome.Api;
using DorsaNia.mServer.Api;

namespace DorsaNia.mServer.Adapters
{
    internal class GcIrNativeCommand
    {
        public const string GC_IRx_STR = "GC-IR";
        static readonly char[] CMD_DLMTRS = new[] {'A', 'B', 'C', 'D'};
        static readonly int DATA_PAIRS = CMD_DLMTRS.Length;
        string _orig_data;
        ushort[] _pairsData;
        int _frequency;
        /// <summary>
        /// Decimal comma-separated timing values with every pair letter replaced; set by both
        /// constructors.
        /// </summary>
        string _expanded;
        int _preamble;
        string _startStr;

        //ReSharper disable once CSharpWarnings::CS1591
        public GcIrNativeCommand(CcfIrCommand ccfCmd)
        {
            this._frequency = ccfCmd.Frequency;
            this._preamble = ccfCmd.Preamble;
            var buffer = BuffersManager.GetBuffer();
            try
            {
                try
                {
                    var parts = ccfCmd.CcfNativeStr.Split(' ');
                    // The first four words are the CCF header, so conversion starts at index 4;
                    // for example, data words "0156 00AB" become "342,171".
                    for (var i = 4; i < parts.Length; i++)
                    {
                        buffer.Append(Convert.ToInt32(parts[i], 16) + ",");
                    }
                    // Drops the trailing comma; with no data words the result stays empty.
                    if (buffer.Length > 0) buffer.Length -= 1;
                    this._expanded = buffer.ToString();
                }
                catch
                {
                    // Any conversion failure, such as a word that is not hexadecimal, is reported
                    // as INVALID_PARAMETER.
                    throw new AuServerException(AuServerError.INVALID_PARAMETER, "Error parsing the CCF command.");
                }
            }
            finally
            {
                BuffersManager.ReleaseBuffer(buffer);
            }
        }

        /// <param name="command">command to build from</param>
        public GcIrNativeCommand(string command)
        {
            if (command.StartsWith(GC_IRx_STR))
            {
                // A limit of three parts keeps every data comma inside parts[2]; for example,
                // "GC-IRL,38000,24,12A" gives frequency 38000 and data "24,12A".
                var parts = command.Split(",".ToCharArray(), 3);
                this._frequency = Convert.ToInt32(parts[1]);
                this._orig_data = parts[2];
                this._pairsData = getPairsArray(this._orig_data);
                this._expanded = getExpanded(this._orig_data, this._pairsData);
                this._preamble = 0;
                // Keeps the prefix plus the one character after it, which ToString writes back.
                this._startStr = command.Substring(0, 1 + GC_IRx_STR.Length);
            }
            else
            {
                throw new ArgumentException("Invalid GC-IRL/CCF command");
            }
        }

        /// <summary>
        /// Collects the first eight numbers of the data as four pairs. A number is stored only when
        /// a letter A to D or a comma ends it, so trailing digits are dropped. Other characters are
        /// skipped, and unused slots stay 0; for example, "24,12A" yields 24,12 followed by six
        /// zeros.
        /// </summary>
        static ushort[] getPairsArray(string cmd)
        {
            var buffer = BuffersManager.GetBuffer();
            try
            {
                // determine indices
                var result = new ushort[DATA_PAIRS*2];
                var destInd = 0;
                var srcInd = 0;
                var len = cmd.Length;
                buffer.Clear();
                while (destInd < DATA_PAIRS*2 && srcInd < len)
                {
                    var chr = cmd[srcInd++];
                    if (chr >= '0' && chr <= '9')
                    {
                        buffer.Append(chr);
                    }
                    else if ((chr >= 'A' && chr <= 'D') || chr == ',')
                    {
                        if (buffer.Length > 0)
                        {
                            // found alphas. If any stuff found in buffer, store it
                            result[destInd++] = Convert.ToUInt16(buffer.ToString());
                            buffer.Clear();
                        }
                    }
                }
                return result;
            }
            finally
            {
                BuffersManager.ReleaseBuffer(buffer);
            }
        }

        /// <summary>
        /// Replaces each letter with ",x,y" from its pair; for example, "24,12A" with pair A =
        /// 24,12 becomes "24,12,24,12". Data without letters is returned unchanged.
        /// </summary>
        static string getExpanded(string cmd, ushort[] dataParts)
        {
            // check for delimiters
            if (cmd.IndexOfAny(CMD_DLMTRS) < 0)
            {
                return cmd;
            }

            var buffer = BuffersManager.GetBuffer();
            try
            {
                buffer.Append(cmd);
                try
                {
                    // update data items
                    for (var i = 0; i < DATA_PAIRS; i++)
                    {
                        // Replacement stops at the first pair that holds a zero, so that letter
                        // and the later ones stay in the text.
                        if (dataParts[i*2] == 0 || dataParts[i*2 + 1] == 0)
                        {
                            break;
                        }

                        var replace = string.Format(",{0},{1}", dataParts[i*2], dataParts[i*2 + 1]);
                        buffer.Replace(CMD_DLMTRS[i].ToString(), replace);
                    }
                }
                catch (Exception exception)
                {
                    // A failure is only logged, and the text as replaced so far is returned.
                    SrvUtil.mServer.LogException("Error while parsing the GC100 IR command.", exception);
                }
                return buffer.ToString();
            }
            finally
            {
                BuffersManager.ReleaseBuffer(buffer);
            }
        }

        //ReSharper disable once CSharpWarnings::CS1591
        public string getEquivalentCCF()
        {
            string res;
            var buffer = BuffersManager.GetBuffer();
            try
            {
                var parts = this._expanded.Split(',');
                // ccf frequency
                var entriesCcf = parts.Length/2;
                // Converts hertz to the CCF frequency word; for example, 38000 gives 4145000/38000
                // = 109, written as "006D". A zero frequency throws DivideByZeroException.
                var frequency = 4145000/this._frequency;

                buffer.Append("0000 ");
                buffer.Append(frequency.ToString("X").PadLeft(4, '0'));
                buffer.Append(" 0000 ");
                buffer.Append(entriesCcf.ToString("X").PadLeft(4, '0'));
                foreach (var element in parts)
                {
                    var num = Convert.ToInt32(element);
                    buffer.Append(" " + num.ToString("X").PadLeft(4, '0'));
                }
                // Parses the built string back through CcfIrCommand and returns that object's
                // native string rather than the raw builder text.
                var tmpCmd = new CcfIrCommand(buffer.ToString());
                res = tmpCmd.CcfNativeStr;
            }
            finally
            {
                BuffersManager.ReleaseBuffer(buffer);
            }
            return res;
        }

        //ReSharper disable once CSharpWarnings::CS1591
        public string getIrXmitStr(string address, int id, int repeat)
        {
            // Produces sendir,address,id,frequency,repeat,1 followed by the expanded timing
            // values.
            return string.Format("sendir,{0},{1},{2},{3},1,{4}", address, id, this._frequency, repeat, this._expanded);
        }

        //ReSharper disable once CSharpWarnings::CS1591
        public override string ToString()
        {
            // For an instance built from CCF, the prefix and raw data are null, so the first and
            // last fields are empty.
            return string.Format("{0},{1},{2}", this._startStr, this._frequency, this._orig_data);
        }
    }
}
