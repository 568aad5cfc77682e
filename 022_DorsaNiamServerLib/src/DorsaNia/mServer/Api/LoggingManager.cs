/*
 * Writes timestamped log lines to a rotating set of numbered files and optionally to the console.
 * AddToLog drops messages whose type is not enabled in the filter bits, splits the rest into lines
 * and queues them. With immediate writing on, which is the default, the queue is drained right
 * away; otherwise lines wait for ProcessLogQ, which writes up to twelve per call. Before each
 * batch the current file is checked against the size limit, and when it is over, files shift up
 * one generation and a fresh file is opened. Enqueuing is serialized by a lock on the instance,
 * and the queue itself is synchronized.
 */
#region Includes

using System;
using System.IO;
using System.Text;
using System.Collections;
using System.Runtime.Remoting;

#endregion

namespace DorsaNia.mServer.Api
{
    internal class LoggingManager : IDisposable
    {
        #region constants

        private const int MIN_SIZE_KB = 100;
        private const int DEF_SIZE_KB = 512;
        private const int MAX_SIZE_KB = 1024;

        private const int MIN_GEN_COUNT = 0;
        private const int DEF_GEN_COUNT = 10;
        private const int MAX_GEN_COUNT = 999;

        private const int MAX_LINES_ATONCE = 12;

        private const string LOG_EXTENSION = ".log";
        private const string LOG_FIRST_NUM = "000";

        #endregion

        #region construction & destruction

        public LoggingManager(string logFilePath, string msgFilter, bool toConsole) : this(logFilePath, msgFilter, DEF_SIZE_KB, DEF_GEN_COUNT, toConsole)
        {
        }

        public LoggingManager(string logFilePath, string msgFilter, int maxSize, int generations, bool toConsole)
        {
            // Zero generations is allowed and turns rotation off, in which case maxSize is not
            // range-checked.
            if ((generations < MIN_GEN_COUNT) || (generations > MAX_GEN_COUNT))
            {
                throw new ArgumentException(String.Format("generations parameter argument is less than 0 or greater than 1000.", MIN_GEN_COUNT, MAX_GEN_COUNT));
            }
            if (generations != MIN_GEN_COUNT)
            {
                if (maxSize < MIN_SIZE_KB || maxSize > MAX_SIZE_KB)
                    throw new ArgumentException(String.Format("maxSize parameter argument is less than {0}KB or greater than {1}KB.", MIN_SIZE_KB, MAX_SIZE_KB));
            }
            m_maxSize = maxSize;
            m_generations = generations;
            m_logFilePath = logFilePath;
            // The file is opened before filters are parsed, so messages logged during parsing can
            // already be written; if opening fails, m_logFile stays null and lines go only to the
            // console, if that is enabled.
            OpenLog();
           
            m_toConsole = toConsole;
            // Console output forces Core messages on regardless of the filter string.
            if (m_toConsole)
                m_filterBits |= (ushort) ELogMsgType.Core;

            // Options may be separated by space, comma, semicolon, period, colon or bar and must
            // match the enum names exactly, e.g. "Warning,Debug" enables Warning, Error and Debug;
            // empty pieces from doubled separators are skipped.
            String[] sParts = msgFilter.Split(" ,;.:|".ToCharArray());
            foreach (string sPart in sParts)
            {
                if (sPart == ELogMsgType.All.ToString())
                    m_filterBits |= (ushort) ELogMsgType.All;
                else if (sPart == ELogMsgType.Core.ToString())
                    m_filterBits |= (ushort) ELogMsgType.Core;
                else if (sPart == ELogMsgType.Warning.ToString())
                    m_filterBits |= (ushort) (ELogMsgType.Warning | ELogMsgType.Error);
                else if (sPart == ELogMsgType.Info.ToString())
                    m_filterBits |= (ushort) ELogMsgType.Info;
                else if (sPart == ELogMsgType.Script.ToString())
                    m_filterBits |= (ushort) ELogMsgType.Script;
                else if (sPart == ELogMsgType.Debug.ToString())
                    m_filterBits |= (ushort) ELogMsgType.Debug;
                else if (sPart.Length > 0)
                    AddToLog("Unknown option [" + sPart + "] in configuration filter string.", ELogMsgType.Special);
            }
            AddToLog((new string('=', 60)), ELogMsgType.Special);
            AddToLog("Logging manager started.");
        }

        public void Dispose()
        {
            // Flushes the queue before closing, so lines queued while immediate writing was off
            // are written; a second call does nothing because m_logFile is then null.
            if (m_logFile != null)
            {
                AddToLog("Logging manager stopped.");
                FlushLogQ();
                m_logFile.Close();
                m_logFile = null;
            }
            GC.SuppressFinalize(this); 
        }
        #endregion

        #region IO Methods

        void OpenLog()
        {
            try
            {
                // The current file is always the one numbered 000, and append mode keeps earlier
                // content across restarts.
                m_logFile = new StreamWriter(m_logFilePath + LOG_FIRST_NUM + LOG_EXTENSION, true, Encoding.UTF8);
            }
            catch
            {
                m_logFile = null;
            }
        }

        void CloseLog()
        {
            if (m_logFile != null)
                m_logFile.Close();
        }

        void CheckLogSize()
        {
            // Skips rotation when there is no open file or rotation is disabled.
            if ((m_maxSize == MIN_GEN_COUNT) || (m_generations == 0) || (m_logFile == null))
                return;

            m_logFile.Flush();
            FileInfo curLogFile = new FileInfo(m_logFilePath + LOG_FIRST_NUM + LOG_EXTENSION);
            // maxSize is in kilobytes, so the default of 512 triggers rotation at 524288 bytes.
            if (curLogFile.Length >= m_maxSize * MAX_SIZE_KB)
            {
                try
                {
                    CloseLog();
                    // Works from the oldest generation down so that no file is overwritten before
                    // it has moved: with 10 generations, 009 replaces 010, 008 becomes 009, and so
                    // on until 000 becomes 001; OpenLog then creates a new 000.
                    for (int i = m_generations; i > 0; i--)
                    {
                        String path1 = m_logFilePath;
                        if (i - 1 > 0)
                            path1 = path1 + (i - 1).ToString().PadLeft(3, '0') + LOG_EXTENSION;
                        else
                            path1 = path1 + LOG_FIRST_NUM + LOG_EXTENSION;
                        FileInfo fi = new FileInfo(path1);

                        if (fi.Exists)
                        {
                            String path2 = m_logFilePath + i.ToString().PadLeft(3, '0') + LOG_EXTENSION;
                            File.Delete(path2);
                            File.Move(path1, path2);
                        }
                    }
                    // If rotation throws part way through, the log is reopened in the catch
                    // below.
                    OpenLog();
                }
                catch { OpenLog(); }
            }
        }
		#endregion
        
        #region logging functions

        string GetDateTimeString()
        {
            return DateTime.Now.ToString("[yyyy-MM-dd HH:mm:ss.fff]");
        }

        public void LogException(Exception ex)
        {
            AddToLog(ex.ToString(), ELogMsgType.Error);
        }

        public void LogException(string msg, Exception ex)
        {
            AddToLog(msg + Environment.NewLine + "  " + ex.ToString(), ELogMsgType.Error);
        }

        public void AddToLog(string message)
        {
            AddToLog(message, ELogMsgType.Info);
        }

        public void AddToLog(string message, ELogMsgType type)
        {
            // Checked before taking the lock, so filtered or empty messages cost no locking.
            if ((m_filterBits & (ushort)type) == 0 || message == null || message == string.Empty)
                return;

            string[] sLines;
            lock (this)
            {
                // Splitting on \r and \n separately leaves empty pieces between them, which the
                // loop skips; "a\r\nb" becomes "a", "" and "b".
                sLines = message.Split(Environment.NewLine.ToCharArray());
                // The prefix is the thread id padded to six digits, the local time to the
                // millisecond and the first letter of the type name.
                string sTimestamp = String.Format("{0:00000#} {1} {2}", AppDomain.GetCurrentThreadId(), GetDateTimeString(), type.ToString()[0]);
                char chLine = '0';
                foreach (string sLine in sLines)
                {
                    // For types whose enum value is not above Script, output stops after ten
                    // numbered lines, 0 to 9, plus one marker line; other types keep counting with
                    // the characters after '9'.
                    if ((type <= ELogMsgType.Script) && (chLine > '9'))
                    {
                        m_reportQ.Enqueue(String.Format("{0}{1}- ... extra lines removed ...", sTimestamp, chLine));
                        break;
                    }
                    if (sLine.Length > 0)
                    {
                        // Multi-line messages get a running character after the prefix, and
                        // single-line ones get a space.
                        string queueLine = string.Format("{0}{1}- {2}", sTimestamp, (sLines.Length > 1) ? chLine++ : ' ', sLine);
                        m_reportQ.Enqueue(queueLine);
                    }
                }
                if (m_immediateWrite)
                    FlushLogQ();
            }
        }

        internal bool ImmediateWrite
        {
            get { return m_immediateWrite; }
            set
            {
                m_immediateWrite = value;
                if (value)
                    FlushLogQ();
            }
        }

        /// <summary>
        /// Drains the whole queue in batches and swallows any error, so logging failures never
        /// reach the caller.
        /// </summary>
        void FlushLogQ()
        {
            try
            {
                while (m_reportQ.Count > 0)
                    ProcessLogQ();
                if (m_logFile != null)
                    m_logFile.Flush();
            }
            catch (Exception)
            {
            }
        }

        internal void ProcessLogQ()
        {
            int maxReports = MAX_LINES_ATONCE;
            // The size check runs once per batch, so a file can pass the limit by up to twelve
            // lines before it rotates.
            CheckLogSize();

            while ((m_reportQ.Count > 0) && (maxReports-- > 0))
                WriteLogStr((String) m_reportQ.Dequeue());
        }

        void WriteLogStr(String logstr)
        {
            try
            {
                if (m_logFile != null)
                    m_logFile.WriteLine(logstr);
                if (m_toConsole)
                    Console.WriteLine(logstr);
            }
            catch
            {
            }
        }
        #endregion

        #region private Members

        StreamWriter m_logFile = null;
        String m_logFilePath = null;

        int m_maxSize = DEF_SIZE_KB;
        int m_generations = DEF_GEN_COUNT;
        /// <summary>
        /// Special starts enabled, so those messages pass every filter.
        /// </summary>
        ushort m_filterBits = (ushort) ELogMsgType.Special;
        Queue m_reportQ = Queue.Synchronized(new Queue());
        bool m_toConsole = false;
        /// <summary>
        /// Starts true, so each accepted message is written before AddToLog returns.
        /// </summary>
        bool m_immediateWrite = true;
        #endregion
    }
}
