/*
 * Writes timestamped, semicolon-separated log lines to the console and to a rolling set of log
 * files under the common application data folder. Every public log overload funnels into log(type,
 * context, message). That method takes a lock and decides whether a file must be opened or rolled
 * over. It then opens the file through createLogFile, prunes old files, and finally writes and
 * flushes the line. The static writer and running size are shared across all calls. After Close,
 * the next log call opens a fresh file.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Collections.Generic;
using System.Globalization;
namespace RebootHandler
{
    public class Logger
    {
        public enum LogType
        {
            Debug,
            Info,
            Warning,
            Error,
        };
        /// <summary>
        /// Null before the first log call, after Close, or when every open attempt failed; in each
        /// case the next log call opens a new file.
        /// </summary>
        private static StreamWriter m_logWriter = null;
        private static readonly object m_lockobject = new object();
        /// <summary>
        /// Roll-over threshold of 52,428,800 (50 × 1024 × 1024). It is compared with
        /// s_currentDataSize, which counts string characters plus two per line rather than encoded
        /// bytes.
        /// </summary>
        private const int c_maxFileSize = 50 * 1024 * 1024;
        /// <summary>
        /// When the sorted list of timestamped files grows past 25, the oldest are deleted until 25
        /// remain.
        /// </summary>
        private const int c_maxFileCount = 25;
        /// <summary>
        /// Running size of the current file; reset to zero whenever a new file is opened.
        /// </summary>
        private static long s_currentDataSize = 0;
        /// <summary>
        /// Used for both line timestamps and file names; its 19-character output is the file-name
        /// prefix that log parses back when collecting files to prune.
        /// </summary>
        private const string c_dateTimeString = "yyyy-MM-dd_HH-mm-ss";
        /// <summary>
        /// Fixed culture for TryParseExact, so parsing file names does not depend on the machine's
        /// culture settings.
        /// </summary>
        private static readonly CultureInfo c_enUs = new CultureInfo("en-US");
        public static void Close()
        {
            if (m_logWriter != null)
            {
                m_logWriter.Close();
                m_logWriter = null;
            }
        }

        /// <summary>
        /// Logs a message.
        /// </summary>
        /// <param name="message">message</param>
        public static void log(String message)
        {
            // Defaults to Debug level with no context field.
            log(LogType.Debug, null, message);
        }

        /// <summary>
        /// Logs a message.
        /// </summary>
        /// <param name="context">Context</param>
        /// <param name="message">message</param>
        public static void log(String context, String message)
        {
            log(LogType.Debug, context, message);
        }

        /// <summary>
        /// Logs a message.
        /// </summary>
        /// <param name="type">LogType</param>
        /// <param name="message">message</param>
        public static void log(LogType type, String message)
        {
            log(type, null, message);
        }

        /// <summary>
        /// Returns false instead of throwing when the directory cannot be created; an existing
        /// directory counts as success because CreateDirectory does nothing then.
        /// </summary>
        private static bool createLogDirectory(string logFileLocation)
        {
            try{
                    Directory.CreateDirectory(logFileLocation);
            }
            catch(Exception ex){
                return false;
            }
            return true;
        }

        /// <summary>
        /// Creates a new logfile and sets the StreamWriter.
        /// </summary>
        /// <param name="logFileName">the logfile name</param>
        private static void createLogFile(string logFileName,bool append)
        {
            // Closes the previous writer before replacing it, so a roll-over does not leave the
            // old file open.
            if (m_logWriter != null)
            {
                m_logWriter.Close();
            }
            // Tries three times, 500 ms apart. If the file still does not open, m_logWriter is null,
            // lines only reach the console, and the next log call tries again.
            bool tryAgain = true;
            for (int attempt = 0; tryAgain && attempt < 3; attempt++)
            {
                try
                {
                    m_logWriter = new StreamWriter(logFileName, append);
                    tryAgain = false;
                    // The first line of each new file records the executing assembly's version at
                    // Info level, with a timestamp in the default DateTime format.
                    string newFileStarted = Assembly.GetExecutingAssembly().GetName().Version.ToString();
                    string message = String.Format("{0};[{1}];{2}", DateTime.Now.ToString(), LogType.Info, newFileStarted);
                    m_logWriter.WriteLine(message);
                }
                catch
                {
                    m_logWriter = null;
                    //Only to do some wait
                    System.Threading.Thread.Sleep(500);
                }
            }
        }

        /// <summary>
        /// Builds location + timestamp + "_RebootHandler.log"; the location must already end with a
        /// slash. Pruning in log rebuilds names the same way from parsed timestamps.
        /// </summary>
        private static string getLogFileString(string logFileLocation, DateTime dt)
        {
            return logFileLocation + dt.ToString(c_dateTimeString) + "_RebootHandler.log";
        }
        /// <summary>
        /// Logs a message.
        /// </summary>
        /// <param name="type">LogType</param>
        /// <param name="context">Context</param>
        /// <param name="message">message</param>
        public static void log(LogType type, String context, String message)
        {
            // All file decisions and the write happen under one lock, so concurrent callers cannot
            // roll over or prune at the same time or interleave lines.
            lock (m_lockobject)
            {
                DateTime now = System.DateTime.Now;
                // Layout is timestamp;[Level];context;message. When context is null, the context
                // field and its separator are dropped.
                string fileEntryString = string.Format("{0};[{1}];{2}{3}", now.ToString(c_dateTimeString), type.ToString(), (context == null ? ""  : context + ";"), message);
                // A 40-character entry is counted as 42.
                int fileEntryLength = fileEntryString.Length + 2;//+2 for the env new line count

                // A new file is needed when no writer exists or when this entry would push the
                // count past the limit; otherwise all directory work is skipped.
                if (!(m_logWriter != null && (s_currentDataSize + fileEntryLength <= c_maxFileSize)))
                {
                    String logFileLocation = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData) + "\\Ixdalin\\DivarIP\\log";
                    // Backslashes become forward slashes and a trailing slash is dropped, so the
                    // single slash appended below gives exactly one separator.
                    logFileLocation = logFileLocation.Replace('\\', '/');
                    if (logFileLocation.EndsWith("/"))
                    {
                        logFileLocation = logFileLocation.Substring(0, logFileLocation.Length - 1);
                    }

                    // A failure is only reported on standard error and execution carries on;
                    // opening the file may then fail too.
                    if (!createLogDirectory(logFileLocation))
                    {
                        Console.Error.WriteLine("Cannot write to log directory {0}", logFileLocation);
                    }
                    logFileLocation = logFileLocation + "/";

                    // Collect the existing log files from the log directory
                    DirectoryInfo di = new DirectoryInfo(logFileLocation);
                    FileInfo[] list = di.Exists ? di.GetFiles() : new FileInfo[0];

                    List<DateTime> logFilelist = new List<DateTime>();
                    foreach (FileInfo file in list)
                    {
                        DateTime dtFile;
                        // Only names containing RebootHandler that start with a parseable
                        // timestamp are collected for pruning; other files are left alone.
                        if (file.Name.Contains("RebootHandler") && file.Name.Length >= c_dateTimeString.Length &&
                            DateTime.TryParseExact(
                            file.Name.Substring(0, c_dateTimeString.Length), c_dateTimeString, c_enUs,
                            DateTimeStyles.None, out dtFile))
                        {
                            logFilelist.Add(dtFile);
                        }
                    }

                    string filename = getLogFileString(logFileLocation, now);

                    // Both branches do the same thing: reset the count, start a file named for
                    // this entry's timestamp, and add that timestamp so the new file counts toward
                    // the 25.
                    if (m_logWriter == null)
                    {
                        s_currentDataSize = 0;
                        createLogFile(filename,false);
                        logFilelist.Add(now);
                    }
                    else if (s_currentDataSize + fileEntryLength > c_maxFileSize)
                    {
                        s_currentDataSize = 0;
                        createLogFile(filename,false);
                        logFilelist.Add(now);
                    }
                    // Oldest first, since GetFiles returns no set order. A failed delete is
                    // ignored but its entry is still removed, so the loop always ends.
                    logFilelist.Sort();
                    while (logFilelist.Count > c_maxFileCount)
                    {
                        // The oldest file's name is rebuilt from its timestamp; its entry is
                        // removed before the delete is attempted.
                        filename = getLogFileString(logFileLocation, logFilelist[0]);
                        logFilelist.RemoveAt(0);
                        try
                        {
                            File.Delete(filename);
                        }
                        catch
                        {
                            // Do not care
                        }
                    }
                }
                try
                {
                    // The console copy, wrapped in #####, is written before the file write, so it
                    // still appears when the writer is null and the file write throws.
                    Console.WriteLine("#####"+ fileEntryString + "#####");
                    m_logWriter.WriteLine(fileEntryString);
                    m_logWriter.Flush();
                    // The size grows only after a successful write and flush; any exception is
                    // swallowed, so logging never throws to the caller.
                    s_currentDataSize += fileEntryLength;
                }
                catch (Exception ex)
                { }
            }
        }
    }
}
