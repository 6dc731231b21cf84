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

		private const int c_maxFileSize = 10485760;

		private const int c_maxFileCount = 25;

		private static StreamWriter m_logWriter = null;

		private static readonly object m_lockobject = new object();

		private static long s_currentDataSize = 0L;

		private const string c_dateTimeString = "yyyy-MM-dd_HH-mm-ss";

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

		private static void createLogFile(string logFileName, bool append)
		{
			if (m_logWriter != null)
			{
				m_logWriter.Close();
			}
			bool flag = true;
			for (int attempt = 0; flag && attempt < 3; attempt++)
			{
				try
				{
					m_logWriter = new StreamWriter(logFileName, append);
					flag = false;
					string value = $"{DateTime.Now};[{LogType.Info}];{Assembly.GetExecutingAssembly().GetName().Version}";
					m_logWriter.WriteLine(value);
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
			return logFileLocation + dt.ToString("yyyy-MM-dd_HH-mm-ss") + "_DSC_InstallService.log";
		}

		public static void log(LogType type, string context, string message)
		{
			lock (m_lockobject)
			{
				DateTime now = DateTime.Now;
				string text = $"{now.ToString("yyyy-MM-dd_HH-mm-ss")};[{type.ToString()}];{((context == null) ? "" : (context + ";"))}{message}";
				int num = text.Length + 2;
				if (m_logWriter == null || s_currentDataSize + num > 10485760)
				{
					string text2 = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\Ixdalin\\DivarIP\\log";
					text2 = text2.Replace('\\', '/');
					if (text2.EndsWith("/"))
					{
						text2 = text2.Substring(0, text2.Length - 1);
					}
					if (!createLogDirectory(text2))
					{
						Console.Error.WriteLine("Cannot write to log directory {0}", text2);
					}
					text2 += "/";
					DirectoryInfo directoryInfo = new DirectoryInfo(text2);
					FileInfo[] files = directoryInfo.Exists ? directoryInfo.GetFiles() : new FileInfo[0];
					List<DateTime> list = new List<DateTime>();
					FileInfo[] array = files;
					foreach (FileInfo fileInfo in array)
					{
						if (fileInfo.Name.Contains("InstallService") && DateTime.TryParseExact(fileInfo.Name.Substring(0, "yyyy-MM-dd_HH-mm-ss".Length), "yyyy-MM-dd_HH-mm-ss", c_enUs, DateTimeStyles.None, out var result))
						{
							list.Add(result);
						}
					}
					string logFileName = getLogFileString(text2, now);
					if (m_logWriter == null)
					{
						s_currentDataSize = 0L;
						createLogFile(logFileName, append: false);
						list.Add(now);
					}
					else if (s_currentDataSize + num > 10485760)
					{
						s_currentDataSize = 0L;
						createLogFile(logFileName, append: false);
						list.Add(now);
					}
					list.Sort();
					while (list.Count > 25)
					{
						logFileName = getLogFileString(text2, list[0]);
						list.RemoveAt(0);
						try
						{
							File.Delete(logFileName);
						}
						catch
						{
						}
					}
				}
				try
				{
					Console.WriteLine("#####" + text + "#####");
					m_logWriter.WriteLine(text);
					m_logWriter.Flush();
					s_currentDataSize += num;
				}
				catch (Exception)
				{
				}
			}
		}
	}
}
