using DraroNia.Portable;
using DraroNia.Portable.Extensions;
using DraroNia.Portable.Log;
using DraroNia.Portable.POD;
using DraroNia.Portable.Properties;
using DraroNia.PC.Native;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace DraroNia.PC
{
	public static class PCLogging
	{
		public static bool LogToFileFull
		{
			private get;
			set;
		} = false;
		private static bool LogToFileLight
		{
			get;
			set;
		} = false;
		private static string FilenameLight
		{
			get;
			set;
		}

		private static StreamWriter LogFileFull, LogFileLight;
		private static Action<string, LogLevel> MessageBox;

		private static readonly ConcurrentQueue<LogEventArgs> LogLines = new ConcurrentQueue<LogEventArgs>();

		public static void SetupLogger(string serial, Action<string, LogLevel> messageBox)
		{
			DeleteOrCompressLogs();
			if (LogToFileFull)
			{
				OpenLogFile(true);
			}

			if (LogToFileLight)
			{
				OpenLogFile(false);
			}

			if (LogToFileFull || LogToFileLight)
			{
				Thread th = new Thread(FileWrite)
				{
					IsBackground = true
				};
				th.Start();
			}

			MessageBox = messageBox;
			Logger.Logging += Logger_Logging;
			Logger.UserLogging += Logger_UserLogging;
			AppDomain.CurrentDomain.UnhandledException += CurrentDomainUnhandledException(serial);
		}

		private static void OpenLogFile(bool full)
		{
			string logdir = Path.Combine(Path.GetTempPath(), Invariant.DraroNia);
			if (!Directory.Exists(logdir))
			{
				Directory.CreateDirectory(logdir);
			}

			string logfilename = string.Format(full ? "{0:yyyyMMdd-HHmmss}.kctlog" : "{0:yyyyMMdd-HHmmss}.log", DateTime.Now);
			string logpath = full ? Path.Combine(logdir, logfilename) : FilenameLight;

			var sw = new StreamWriter(File.Open(logpath, FileMode.Create, FileAccess.Write, FileShare.Read));
			if (full)
			{
				LogFileFull = sw;
			}
			else
			{
				LogFileLight = sw;
			}
		}

		private static void DeleteOrCompressLogs()
		{
			string logdir = Path.Combine(Path.GetTempPath(), Invariant.DraroNia);

			if (!Directory.Exists(logdir))
			{
				return;
			}

			foreach (var logfile in Directory.GetFiles(logdir))
			{
				string logname = Path.GetFileNameWithoutExtension(logfile);
				int dot = logname.LastIndexOf('.');
				if (dot >= 0)
				{
					logname = logname.Substring(0, dot);
				}

				if (DateTime.TryParseExact(logname, "yyyyMMdd-HHmmss", null, DateTimeStyles.None, out DateTime logdate))
				{
					try
					{
						if (DateTime.Now.Subtract(logdate).TotalDays >= 7 || CompressFile(logfile))
						{
							File.Delete(logfile);
						}
					}
					catch (IOException)
					{
						// Another instance still writes this log: it is left for a later start.
					}
				}
			}
		}

		private static bool CompressFile(string filePath)
		{
			if (Path.GetExtension(filePath) == ".zip")
			{
				return false;
			}

			string destinationZip = string.Format("{0}.zip", filePath);

			if (File.Exists(destinationZip))
			{
				File.Delete(destinationZip);
			}

			using (FileStream zipToOpen = File.Create(destinationZip))
			{
				using (ZipArchive archive = new ZipArchive(zipToOpen, ZipArchiveMode.Create))
				{
					using (Stream writer = archive.CreateEntry(Path.GetFileName(filePath), CompressionLevel.Optimal).Open())
					{
						using (FileStream reader = File.OpenRead(filePath))
						{
							reader.CopyTo(writer);
						}
					}
				}
			}

			return true;
		}

		private static void Logger_Logging(object sender, LogEventArgs e)
		{
			if (LogToFileFull || LogToFileLight)
			{
				try
				{
					LogLines.Enqueue(e);
				}
				catch
				{
				}
			}

			try
			{
				if (e.ErrorCode != null)
				{
					MessageBox.Invoke(ErrorCodeLocalization.Format(e.ErrorCode, e.Message), e.Level);
				}
			}
			catch
			{
			}
		}

		private static Task Logger_UserLogging(object sender, LogEventArgs e)
		{
			if (LogToFileFull || LogToFileLight)
			{
				try
				{
					LogLines.Enqueue(e);
				}
				catch
				{
				}
			}

			try
			{
				if (e.ErrorCode != null)
				{
					MessageBox.Invoke(ErrorCodeLocalization.Format(e.ErrorCode, e.Message), e.Level);
				}
			}
			catch
			{
			}

			return Task.FromResult(0);
		}

		public static UnhandledExceptionEventHandler CurrentDomainUnhandledException(string serial) =>
			(_, e) =>
			{
				HandleException(LogTag.Exception, GetRequestData(serial), e, ev => ev.ExceptionObject as Exception).Wait(3000);
			};

		public static Task HandleException<T>(LogTag tag, RequestData requestData, T e, Func<T, Exception> extractor) where T : class
			=> LogExtensions.HandleException(tag, e, extractor, GetLightLogLines, requestData);

		public static RequestData GetRequestData(string serial = null)
		{
			try
			{
				return new RequestData(
										CultureInfo.CurrentUICulture.TwoLetterISOLanguageName,
										new Client(
												NativeMethods.FriendlyOSName.Trace(LogTag.Device, "FriendlyOSName"),
											Assembly.GetExecutingAssembly().GetName().Version.ToString(),
											serial ?? string.Empty
											)
										);
			}
			catch
			{
				return new RequestData(CultureInfo.CurrentUICulture.TwoLetterISOLanguageName, default(Client));
			}
		}

		private static List<string> GetLightLogLines()
		{
			var result = new List<string>();

			try
			{
				using (var fs = File.Open(FilenameLight, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
				{
					using (var sr = new StreamReader(fs))
					{
						while (!sr.EndOfStream)
						{
							result.Add(sr.ReadLine());
						}
					}
				}
			}
			catch
			{
			}

			return result;
		}

		private static void FileWrite()
		{
			while (true)
			{
				Thread.Sleep(10);

				try
				{
					if (!LogLines.TryDequeue(out LogEventArgs ea))
					{
						continue;
					}

					string fmtString = ea.ToString().LogWordWrap(500);

					if (LogToFileFull)
					{
						LogFileFull.WriteLine(fmtString);
						LogFileFull.Flush();
					}

					if (LogToFileLight && ea.Level == LogLevel.Info)
					{
						LogFileLight.WriteLine("{0:dd/MM/yyyy HH:mm:ss.fff} {1}", DateTime.Now, ea.Message);
						LogFileLight.Flush();
					}
				}
				catch
				{
				}
			}
		}

		static PCLogging()
		{
			if (VersionInfo.IsDebug)
			{
				LogToFileFull = true;
			}

			LogToFileLight = true;

			string logdir = Path.Combine(Path.GetTempPath(), Invariant.DraroNia);
			string logfilename = string.Format("{0:yyyyMMdd-HHmmss}.log", DateTime.Now);
			FilenameLight = Path.Combine(logdir, logfilename);
		}

		public static Task SendLog(string cmd, RequestData userData, ToolData toolData)
			=> LogExtensions.SendLog(null, cmd, GetLightLogLines, userData, toolData);
	}

}
