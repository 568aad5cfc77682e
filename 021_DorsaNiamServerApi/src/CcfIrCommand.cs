using DorsaNia.mHome.Api;
using System;
using System.Text.RegularExpressions;

namespace DorsaNia.mServer.Api
{
  public class CcfIrCommand
  {
    private const string CCF_START_STR = "0000 ";
    private const int CCF_STR_MINLEN = 59;
    private const int CCF_STR_MAXLEN = 1299;            // allowing 128 pairs of on/off
    private const char SHORT_SYMBOL = 'A';
    private const int TOLERANCE = 3;
    private const double DEAD_TIME_PCT = 0.9;           // off time > this fraction of the first two pairs' duration marks the end of the code.
    private const int FREQ_DELTA_PCT = 6;

    private struct OnOffPair
    {
      public ushort on;
      public ushort off;
      public ushort count;
      public char letter;

      // Temp for calculating the avg on/off times
      public int sumOn;
      public int sumOff;


      public OnOffPair(ushort On, ushort Off)
      {
        on = On;
        off = Off;
        letter = (char)0;
        sumOn = sumOff = count = 0;
      }

      public bool IsWithinTolerance(OnOffPair otherPair)
      {
        return Math.Abs(on - otherPair.on) <= TOLERANCE &&
              (Math.Abs(off - otherPair.off) <= TOLERANCE);
      }
      public bool IsOnWithinTolerance(OnOffPair otherPair)
      {
        return Math.Abs(on - otherPair.on) <= TOLERANCE;
      }
    }

    private string _ccfNativeStr;
    private int _frequency;
    private int _preamble;
    private string _normStr;
    private OnOffPair[] _pairsList;
    private static bool _check4Toggle;

    public string NormalizedStr { get { return _normStr; } }

    public static bool CheckForToggle
    {
      get { return _check4Toggle; }
      set { _check4Toggle = value; }
    }

    public string CcfNativeStr
    {
      get { return _ccfNativeStr; }
    }

    public int Frequency { get { return _frequency; } }

    public int Preamble { get { return _preamble; } }

    public CcfIrCommand(string command)
    {
      // Input is cut to the maximum length before trimming, so over-long codes are truncated, not
      // rejected.
      _ccfNativeStr = command.Substring(0, Math.Min(CCF_STR_MAXLEN, command.Length)).Trim();
      _normStr = string.Empty;
      _pairsList = null;

      if (!ValidCcfCmd(_ccfNativeStr))
        throw new AuServerException(AuServerError.INVALID_PARAMETER, "Invalid CCF command: " + command);

      try { AnalyzeCode(); }
      catch { throw new ArgumentException("Error parsing the CCF command."); }
    }

    public static bool ValidCcfCmd(string cmd)
    {
      try
      {
        // A valid string is "0000" followed by 4-hex-digit words, each taking 5 chars, so length
        // is 9 mod 10.
        if (cmd.Length < CCF_STR_MINLEN ||                        // minimum string length required to describe one set of on/off pulses
          cmd.Length > CCF_STR_MAXLEN ||                        // maximum string length
          cmd.Length % 10 != 9 ||                               // pulse lengths are separated by a single space
          !cmd.StartsWith(CCF_START_STR))                       // ccf commands should start with four zeroes
          return false;

        Regex reg = new Regex("^0000( [0-9A-F][0-9A-F][0-9A-F][0-9A-F])+$");
        Match match = reg.Match(cmd.ToUpper());
        return match.Success;
      }
      catch { return false; }
    }

    // This command is a copy of the current one if the on/off pulse pairs are all within TOLERANCE.
    public bool IsCloseTo(CcfIrCommand otherCCF)
    {
      bool isClose = false;
      try
      {
        if ((this._normStr.Length == otherCCF._normStr.Length) &&
           (this._pairsList.Length == otherCCF._pairsList.Length))
        {
          // Frequencies differing by more than 6% of this command's frequency never match; integer
          // truncation applies to the percentage.
          if ((int)(100d * Math.Abs(_frequency - otherCCF._frequency) / _frequency) > FREQ_DELTA_PCT)
            return false;

          isClose = (this._normStr == otherCCF._normStr) ||
                    (CheckForToggle && MatchingToggle(otherCCF._normStr));

          // All pairs except the last must match on both on and off times.
          for (int i = 0; isClose && i < _pairsList.Length - 1; i++)
          {
            isClose = _pairsList[i].IsWithinTolerance(otherCCF._pairsList[i]);
          }

          if (isClose)
          {
            // Only the 'on' time value tolerance is adhered to on the last pair.
            // The 'off' times are all equal to dead time( DEAD_TIME_PCT * total_duration)
            //    on x==14....x+1....x+2....x+3; off x+4===21 normal (13 samples)
            // A toggle has the same length of code, but reversed on/off :
            //    off x==14....x+1....x+2....x+3; on x+4===21 (13 samples)
            int lastPair = _pairsList.Length - 1;
            isClose = _pairsList[lastPair].IsOnWithinTolerance(otherCCF._pairsList[lastPair]);
          }
        }
      }
      catch { isClose = false; }
      return isClose;
    }

    // A code such as ABACABAB of length 4 or more can be compared to its toggle.
    private bool MatchingToggle(string otherStr)
    {
      int len = _normStr.Length;
      if (len < 4 || _normStr.Length != otherStr.Length)
        return false;

      // For length 8: first section 2 chars, middle 4, so the toggle region is indices 2 to 6 and
      // the tail starts at 6.
      int first_section_len = len / 4;
      int second_section_len = len / 2;
      int toggle_click = first_section_len + second_section_len;

      if (_normStr.Substring(0, first_section_len) != otherStr.Substring(0, first_section_len) ||
          _normStr.Substring(toggle_click) != otherStr.Substring(toggle_click))
        return false;

      int toggle_index_start = 0;
      int mismatch_count = 0;
      for (int removeLast = first_section_len; removeLast <= toggle_click; removeLast++)
      {
        if (_normStr[removeLast] != otherStr[removeLast])
        {
          mismatch_count++;
          // Index 0 is never reached here since the loop starts at len/4 ≥ 1, so 0 means "not yet
          // set".
          if (toggle_index_start == 0)
            toggle_index_start = removeLast;
        }
      }

      // The 2 mismatches occurring at an index toggle_index indicate a possible toggle.
      if (mismatch_count == 2 &&
        _normStr[toggle_index_start] == otherStr[toggle_index_start + 1] &&
        _normStr[toggle_index_start + 1] == otherStr[toggle_index_start])
        return true;


      return false;
    }

    private void AnalyzeCode()
    {
      try
      {
        int i;
        string[] onOffPairs = _ccfNativeStr.Split(' ');
        ushort[] parsedNums = new ushort[onOffPairs.Length];
        for (i = parsedNums.Length - 1; i >= 0; i--)
        {
          parsedNums[i] = Convert.ToUInt16(onOffPairs[i], 16);        // convert the value from Hex to integer
        }

        // Carrier frequency from the second CCF word, rounded to whole kHz: 0x006D (109) gives
        // (380+5)/10 = 38, so 38000 Hz.
        _frequency = ((41450 / parsedNums[1] + 5) / 10) * 1000;  // The frequency in Hz.
        _preamble = parsedNums[2];

        // Dead time is 90% of the first two on/off pairs' total; e.g. pairs summing to 200 give
        // 180.
        ushort deadTime = (ushort)Math.Round(DEAD_TIME_PCT * (parsedNums[4] + parsedNums[5] + parsedNums[6] + parsedNums[7]), 0);

        OnOffPair[] uneditedPairsList = new OnOffPair[(parsedNums.Length - 4) / 2];
        int uneditedPairsUsed, j;
        // Pairs start at word 4, after the four header words; scanning stops at the first off time
        // longer than the dead time.
        for (i = uneditedPairsUsed = 0, j = 4; j < parsedNums.Length; j += 2)
        {
          uneditedPairsList[i] = new OnOffPair(parsedNums[j], parsedNums[j + 1]);

          // if we reached the final off interval, break out of loop:
          if (uneditedPairsList[i].off > deadTime)
          {
            // If no off time exceeds the dead time, uneditedPairsUsed stays 0 and the normalized
            // string is empty.
            uneditedPairsUsed = i + 1;
            break;
          }
          i++;
        } // for (i = uneditedPairsUsed = 0, j = 4; j < parsedNums.Length; j += 2)

        char letter = SHORT_SYMBOL;
        char[] normalizedChars = new char[uneditedPairsUsed];
        // encode and group pairs by similar lengths
        for (i = 0; i < uneditedPairsUsed; i++)
        {
          // A nonzero char means this pair already joined an earlier group.
          if (normalizedChars[i] != 0) continue;

          // Each new group takes the next letter, A, B, C… in order of first appearance.
          normalizedChars[i] = uneditedPairsList[i].letter = letter++;
          uneditedPairsList[i].count = 1;
          uneditedPairsList[i].sumOn = uneditedPairsList[i].on;     // Use the avg on/off values of the group
          uneditedPairsList[i].sumOff = uneditedPairsList[i].off;   // when rendering a human readable code.

          for (j = i + 1; j < uneditedPairsUsed; j++)
          {
            // Tolerance is checked against the group's first pair, not the running average.
            if (normalizedChars[j] == 0 && uneditedPairsList[i].IsWithinTolerance(uneditedPairsList[j]))
            {
              normalizedChars[j] = normalizedChars[i];
              uneditedPairsList[i].count++;
              uneditedPairsList[i].sumOn += uneditedPairsList[j].on;
              uneditedPairsList[i].sumOff += uneditedPairsList[j].off;
            }
          }
        } // for (i = 0; i < uneditedPairsUsed; i++)
        _normStr = new string(normalizedChars);

        // sort distinct pairs into a non-ambiguous array
        _pairsList = new OnOffPair[(letter - SHORT_SYMBOL)];
        letter = SHORT_SYMBOL;
        for (i = j = 0; i < uneditedPairsList.Length && j < _pairsList.Length; i++)
        {
          if (uneditedPairsList[i].letter == letter)
          {
            if (uneditedPairsList[i].count > 1)
            {
              // Grouped pairs are replaced by their averaged on/off times, e.g. on times 20, 22,
              // 21 give 21.
              uneditedPairsList[i].on = (ushort)Math.Round(((double)uneditedPairsList[i].sumOn) / ((double)uneditedPairsList[i].count));
              uneditedPairsList[i].off = (ushort)Math.Round(((double)uneditedPairsList[i].sumOff) / ((double)uneditedPairsList[i].count));
            }
            _pairsList[j++] = uneditedPairsList[i];
            letter++;
          }
        } // for (i = j = 0; i < uneditedPairsList.Length && j < _pairsList.Length; i++)

        // Rewritten only when the native string holds at least the 4 header words plus every
        // normalized pair.
        if (_normStr.Length > 0 && _ccfNativeStr.Length >= _normStr.Length * 10 + 19)
          FixNativeCode();

      }
      catch { throw; }  // parsing errors are reported by the constructor
    }

    // It's easier to just forward the end of the string (with the on/off pairs) instead of rebuilding it.
    private void FixNativeCode()
    {
      // The count field is the number of on/off words, two per pair.
      int checksum = _normStr.Length * 2;

      // Skips the 20-char header ("0000 xxxx xxxx xxxx ") and keeps exactly the pairs used,
      // without a trailing space.
      string checksumEndPart = _ccfNativeStr.Substring(20, _normStr.Length * 10 - 1);

      IPooledBuffer sb = BuffersManager.GetBuffer(_ccfNativeStr.Substring(0, CCF_START_STR.Length * 2) + CCF_START_STR);
      try
      {
        // The same pair sequence is written twice, so the result describes two identical repeats.
        sb.AppendFormat("{0} {1} {1}", checksum.ToString("X").PadLeft(4, '0'), checksumEndPart);
        _ccfNativeStr = sb.ToString();
      }
      finally
      {
        BuffersManager.ReleaseBuffer(sb);
      }

    }

    public override string ToString()
    {
      IPooledBuffer sb = BuffersManager.GetBuffer();
      try
      {
        // NormalizedStr and Frequency are key properties for comparing CCF commands.
        sb.AppendFormat("{0}|{1}", _frequency, _normStr);

        foreach (OnOffPair pair in _pairsList)
          sb.AppendFormat("|{0},{1}", pair.on, pair.off);

        return sb.ToString();
      }
      finally
      {
        BuffersManager.ReleaseBuffer(sb);
      }
    }

  }
}
