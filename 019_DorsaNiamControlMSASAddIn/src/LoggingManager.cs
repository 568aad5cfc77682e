/*
 * Writes timestamped, type-filtered log lines to a size-limited, rotating set of numbered files
 * and can also echo them to the console. AddToLog checks the filter bits, splits a message into
 * lines with a thread, time and type prefix, and puts them in a synchronized queue. FlushLogQ
 * drains that queue through ProcessLogQ, which checks the file size before each batch and rotates
 * the files when the current one is full. The file being written is always path plus "000.log",
 * and older ones are 001, 002 and so on up to the generation count. With ImmediateWrite off, lines
 * wait in the queue until ProcessLogQ runs, the setter turns writing back on, or Dispose flushes
 * them.
 */
using System;
using System.IO;
using System.Collections;
using System.Threading;


namespace DorsaNia.mControl.MSASAddIn
{
    // Supported event types
    public enum ELogMsgType : ushort
    {
        DEBUG = 0x0001,
        INFO  = 0x0002,
        WARN  = 0x0004,
        ERROR = 0x0008,
        XEPTION = 0x0010,
        MACRO = 0x0020,
        /// <summary>
        /// FAIL lines pass every filter because m_filterBits starts with this bit set.
        /// </summary>
        FAIL  = 0x8000,
        /// <summary>
        /// 0xfffe sets every bit except bit 0, so ALL does not turn on DEBUG; DEBUG must be named
        /// separately or come from console mode.
        /// </summary>
        ALL   = 0xfffe,
    }

    // Thread-safe (enough) logging manager
    internal class LoggingManager : IDisposable
    {
        const int MIN_SIZE_KB = 100;
        const int DEF_SIZE_KB = 512;
        const int MAX_SIZE_KB = 1024;
        const int MIN_GEN_COUNT = 0;
        const int DEF_GEN_COUNT = 10;
        const int MAX_GEN_COUNT = 999;
        /// <summary>
        /// Caps the lines written per ProcessLogQ call; since FlushLogQ repeats the call, the size
        /// check runs once for every batch of up to 12 lines.
        /// </summary>
        const int MAX_LINES_ATONCE = 12;
        const string LOG_EXTENSION = ".log";
        const string LOG_FIRST_NUM = "000";

        int m_maxSize = DEF_SIZE_KB;
        int m_generations = DEF_GEN_COUNT;
        StreamWriter m_logFile;
        ushort m_filterBits = (ushort)ELogMsgType.FAIL;
        string m_logFilePath;
        Queue m_reportQ = Queue.Synchronized(new Queue());
        bool m_immediateWrite = true;
        bool m_toConsole;

        internal bool ImmediateWrite
        {
            get { return m_immediateWrite; }
            set {
                m_immediateWrite = value;
                if (value)
                    FlushLogQ();
            }
        }

        public LoggingManager(string logFilePath, string msgFilter, bool toConsole)
            : this(logFilePath, msgFilter, DEF_SIZE_KB, DEF_GEN_COUNT, toConsole)
        {
        }

        public LoggingManager(string logFilePath, string msgFilter, int maxSize, int generations, bool toConsole)
        {
            // Generations must be 0 to 999, and 0 turns rotation off; only when it is nonzero must
            // maxSize lie between 100 and 1024 KB.
            if (generations < MIN_GEN_COUNT || generations > MAX_GEN_COUNT)
                throw new ArgumentException(String.Format("generations parameter argument is less than {0} or greater than {1}.",
                    MIN_GEN_COUNT, MAX_GEN_COUNT));

            if (generations != MIN_GEN_COUNT)
                if (maxSize < MIN_SIZE_KB || maxSize > MAX_SIZE_KB)
                    throw new ArgumentException(String.Format("maxSize parameter argument is less than {0}KB or greater than {1}KB.",
                        MIN_SIZE_KB, MAX_SIZE_KB));

            this.m_maxSize = maxSize;
            this.m_generations = generations;
            this.m_logFilePath = logFilePath;
            // The file is opened before the filter string is parsed, so unknown options can
            // already be written as FAIL lines.
            OpenLog();
            this.m_toConsole = toConsole;
            if (this.m_toConsole)
                m_filterBits |= (ushort)ELogMsgType.DEBUG;

            // Process filter string
            string[] pieces = msgFilter.Split(" ,;.:|".ToCharArray());
            foreach(string s in pieces)
                if (s == ELogMsgType.ALL.ToString())
                    m_filterBits |= (ushort)ELogMsgType.ALL;
                else if (s == ELogMsgType.DEBUG.ToString())
                    m_filterBits |= (ushort)ELogMsgType.DEBUG;
                else if (s == ELogMsgType.ERROR.ToString())
                    m_filterBits |= (ushort)ELogMsgType.ERROR | (ushort)ELogMsgType.XEPTION;
                else if (s == ELogMsgType.INFO.ToString())
                    m_filterBits |= (ushort)ELogMsgType.INFO;
                else if (s == ELogMsgType.MACRO.ToString())
                    m_filterBits |= (ushort)ELogMsgType.MACRO;
                else if (s == ELogMsgType.WARN.ToString())
                    m_filterBits |= (ushort)ELogMsgType.WARN;
                else if (s.Length > 0)
                    AddToLog("Unknown option [" + s + "] in configuration filter string.", ELogMsgType.FAIL);

            AddToLog(new string('=', 60), ELogMsgType.FAIL);
            AddToLog("Logging manager started.");
        }

        public void Dispose()
        {
            // A second Dispose does nothing because the writer is set to null; if the file never
            // opened, the stop message is not written.
            if (m_logFile != null)
            {
                AddToLog("Logging manager stopped.");
                FlushLogQ();
                m_logFile.Close();
                m_logFile = null;
            }
            GC.SuppressFinalize(this);
        }

        void OpenLog()
        {
            // Appends to the existing current file; if it cannot be opened, the writer stays null
            // and lines go only to the console when that is on.
            try { m_logFile = new StreamWriter(m_logFilePath + LOG_FIRST_NUM + LOG_EXTENSION, true);  }
            catch { m_logFile = null; }
        }

        void CloseLog()
        {
            if (m_logFile != null)
                m_logFile.Close();
        }

        void CheckLogSize()
        {
            // Rotation is off when the size or the generation count is zero, or when no file is
            // open.
            if (m_maxSize == MIN_GEN_COUNT || m_generations == MIN_GEN_COUNT || m_logFile == null)
                return;

            m_logFile.Flush();

            FileInfo fi = new FileInfo(m_logFilePath + LOG_FIRST_NUM + LOG_EXTENSION);
            // maxSize is in KB, so the default of 512 rotates at 524288 bytes.
            if (fi.Length >= m_maxSize * MAX_SIZE_KB)
                try
                {
                    CloseLog();
                    // Moves files from the oldest slot down so none is overwritten before it
                    // moves, deleting whatever sits in the target slot first. With 3 generations,
                    // 002 replaces 003, 001 becomes 002, 000 becomes 001, and a fresh 000 is then
                    // opened.
                    for (int i = m_generations; i > 0; i--)
                    {
                        string leftFileName = m_logFilePath;
                        if (i - 1 > 0)
                            leftFileName = leftFileName + (i - 1).ToString().PadLeft(3, '0') + LOG_EXTENSION;
                        else
                            leftFileName += LOG_FIRST_NUM + LOG_EXTENSION;

                        FileInfo left = new FileInfo(leftFileName);
                        if (left.Exists)
                        {
                            string rightFileName = m_logFilePath + i.ToString().PadLeft(3, '0') + LOG_EXTENSION;
                            File.Delete(rightFileName);
                            File.Move(leftFileName, rightFileName);
                        }
                    }
                    OpenLog();
                }
                catch { OpenLog(); }
        }

        string GetDateTimeString()
        {
            return DateTime.Now.ToString("[yyyy-MM-dd HH:mm:ss.fff]");
        }

        public void LogException(Exception ex)
        {
            AddToLog(ex.ToString(), ELogMsgType.XEPTION);
        }

        public void LogException(string msg, Exception ex)
        {
            AddToLog(msg + System.Environment.NewLine + "  " + ex.ToString(), ELogMsgType.XEPTION);
        }

        public void AddToLog(string message) { AddToLog(message, ELogMsgType.INFO); }

        public void AddToLog(string message, ELogMsgType type)
        {
            // A line is dropped when its type bit is not in the filter or the message is null or
            // empty.
            if ((m_filterBits & (ushort)type) == 0 || message == null || message.Length == 0)
                return;

            lock(this)
                try 
                {
                    // Splits on CR and LF separately; the empty pieces this leaves, such as the
                    // gap inside CRLF, are skipped below.
                    string[] lines = message.Split(Environment.NewLine.ToCharArray());
                    // The prefix holds the thread id padded to at least six digits, the bracketed
                    // time and the first letter of the type, e.g. thread 7 logging INFO starts
                    // with 000007 and ends with "I - ".
                    string prefix = string.Format("{0:00000#} {1} {2} - ", Thread.CurrentThread.ManagedThreadId, GetDateTimeString(), type.ToString()[0]);
                    foreach(string s in lines)
                        if (s.Length > 0)
                        {
                            string final = string.Format("{0}{1}", prefix, s);
                            this.m_reportQ.Enqueue(final);
                        }
                    if (m_immediateWrite)
                        FlushLogQ();
                }
                finally {}
        }

        private void FlushLogQ()
        {
            try
            {
                // Any exception while draining stops the drain and is ignored, leaving the
                // remaining lines queued.
                while (m_reportQ.Count > 0)
                    this.ProcessLogQ();
                if (m_logFile != null)
                    m_logFile.Flush();
            }
            catch(Exception) {}
        }

        internal void ProcessLogQ()
        {
            int lim = MAX_LINES_ATONCE;
            CheckLogSize();
            while (m_reportQ.Count > 0 && lim-- > 0)
                WriteLogStr((string)m_reportQ.Dequeue());
        }

        void WriteLogStr(string logstr)
        {
            try
            {
                if (m_logFile != null)
                    m_logFile.WriteLine(logstr);

                if (m_toConsole)
                    Console.WriteLine(logstr);
            }
            catch {}
        }
    }
}
