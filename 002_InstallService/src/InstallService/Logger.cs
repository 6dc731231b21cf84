/*
 * Provides a static logger in which every entry is written under one lock to the console and to a
 * timestamp-named file in a log folder under CommonApplicationData. The file is opened lazily on
 * the first entry, or replaced when the next entry would push the running size past the limit.
 * Each time a file is opened, older log files are pruned so at most 25 are kept. Size is counted
 * as string length plus two per line, not as bytes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Threading;

namespace InstallService
{
	public class Logger
	{
		public enum LogType
		{
			Debug,
			Info,
			Warning,
			Error
		}

		/// <summary>
		/// The limit is compared against the counted characters plus two per line, not the real
		/// byte size of the file.
		/// </summary>
		private const int c_maxFileSize = 10485760;

		private const int c_maxFileCount = 25;

		private static StreamWriter m_logWriter = null;

		private static readonly object m_lockobject = new object();

		private static long s_currentDataSize = 0L;

		private const string c_dateTimeString = "yyyy-MM-dd_HH-mm-ss";

		/// <summary>
		/// A fixed culture makes parsing the timestamps in file names independent of the machine's
		/// culture.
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

		public static void log(string message)
		{
			log(LogType.Debug, null, message);
		}

		public static void log(string context, string message)
		{
			log(LogType.Debug, context, message);
		}

		public static void log(LogType type, string message)
		{
			log(type, null, message);
		}

		private static bool createLogDirectory(string logFileLocation)
		{
			try
			{
				Directory.CreateDirectory(logFileLocation);
			}
			catch (Exception)
			{
				return false;
			}
			return true;
		}

		/// <summary>
		/// Makes up to 3 attempts, 500 ms apart; if all of them fail the writer stays null and the
		/// next log call tries again. The header line with time and assembly version is not counted
		/// in s_currentDataSize.
		/// </summary>
		private static void createLogFile(string logFileName, bool append)
		{
			if (m_logWriter != null)
			{
				m_logWriter.Close();
			}
			bool openFile = true;
			for (int attempt = 0; openFile && attempt < 3; attempt++)
			{
				try
				{
					m_logWriter = new StreamWriter(logFileName, append);
					openFile = false;
					string package = $"{DateTime.Now};[{LogType.Info}];{Assembly.GetExecutingAssembly().GetName().Version}";
					m_logWriter.WriteLine(package);
				}
				catch
				{
					m_logWriter = null;
					Thread.Sleep(500);
				}
			}
		}

		private static string getLogFileString(string logFileLocation, DateTime dt)
		{
			// Each name starts with the 19-character timestamp, which the pruning loop in log
			// parses back to find the oldest files.
			return logFileLocation + dt.ToString(c_dateTimeString) + "_DSC_InstallService.log";
		}

		public static void log(LogType type, string context, string message)
		{
			lock (m_lockobject)
			{
				DateTime now = DateTime.Now;
				string package = $"{now.ToString(c_dateTimeString)};[{type}];{((context == null) ? "" : (context + ";"))}{message}";
				// The extra 2 counts the newline that WriteLine appends, which is "\r\n" on
				// Windows.
				int currentPackageSize = package.Length + 2;
				// Entered on the first entry, after an earlier failed open left the writer null,
				// or when this entry would cross the size limit.
				if (m_logWriter == null || s_currentDataSize + currentPackageSize > c_maxFileSize)
				{
					string logFileLocation = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\Ixdalin\\DivarIP\\log";
					// Separators are switched to '/', which the Windows file APIs accept.
					logFileLocation = logFileLocation.Replace('\\', '/');
					if (logFileLocation.EndsWith("/"))
					{
						logFileLocation = logFileLocation.Substring(0, logFileLocation.Length - 1);
					}
					// A failure here is only reported on stderr; opening the file is still
					// attempted.
					if (!createLogDirectory(logFileLocation))
					{
						Console.Error.WriteLine("Cannot write to log directory {0}", logFileLocation);
					}
					logFileLocation += "/";
					DirectoryInfo directoryInfo = new DirectoryInfo(logFileLocation);
					FileInfo[] files = directoryInfo.Exists ? directoryInfo.GetFiles() : new FileInfo[0];
					List<DateTime> filesList = new List<DateTime>();
					foreach (FileInfo fileInfo in files)
					{
						// Only names that contain "InstallService" and whose first 19 characters
						// parse as a timestamp take part in pruning.
						if (fileInfo.Name.Contains("InstallService") && DateTime.TryParseExact(fileInfo.Name.Substring(0, c_dateTimeString.Length), c_dateTimeString, c_enUs, DateTimeStyles.None, out var dt))
						{
							filesList.Add(dt);
						}
					}
					string logFileName = getLogFileString(logFileLocation, now);
					// Both branches reset the counter and open a new file named with the current
					// time, and that file is added to the list so it counts toward the 25.
					if (m_logWriter == null)
					{
						s_currentDataSize = 0L;
						createLogFile(logFileName, append: false);
						filesList.Add(now);
					}
					else if (s_currentDataSize + currentPackageSize > c_maxFileSize)
					{
						s_currentDataSize = 0L;
						createLogFile(logFileName, append: false);
						filesList.Add(now);
					}
					// Ascending sort puts the oldest first, e.g. with 26 entries one pass removes
					// the oldest; names are rebuilt from the parsed time, and delete failures are
					// ignored.
					filesList.Sort();
					while (filesList.Count > c_maxFileCount)
					{
						logFileName = getLogFileString(logFileLocation, filesList[0]);
						filesList.RemoveAt(0);
						try
						{
							File.Delete(logFileName);
						}
						catch
						{
						}
					}
				}
				// Write errors are swallowed so logging never throws into the caller; the size
				// grows only when the write succeeded.
				try
				{
					Console.WriteLine("#####" + package + "#####");
					m_logWriter.WriteLine(package);
					m_logWriter.Flush();
					s_currentDataSize += currentPackageSize;
				}
				catch (Exception)
				{
				}
			}
		}
	}
}
