using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using Microsoft.Extensions.Configuration;
using GarlaVia.Handler_Classes;

namespace GarlaVia.Logging
{
    /// <summary>
    /// Writes one log file per database per day in the folder that "LogFolder" names. The database
    /// is the one set for the current flow by SetThreadDatabase, or "Collected" when none is set.
    /// Lines take the log form of NS_Utility's INFO and ERROR message builders.
    /// </summary>
    public static class Logger
    {
        private const string DefaultDatabase = "Collected";
        private static readonly AsyncLocal<string> _threadDatabase = new AsyncLocal<string>();
        private static readonly object _lock = new object();
        private static string _folder = "Logs";

        public static void Initialize(IConfiguration configuration)
        {
            _folder = configuration["LogFolder"] ?? "Logs";
        }

        public static void SetThreadDatabase(string database)
        {
            _threadDatabase.Value = database;
        }

        public static void ClearThreadDatabase()
        {
            _threadDatabase.Value = null;
        }

        public static void Info(string message, [CallerMemberName] string methodName = "", [CallerFilePath] string filePath = "")
        {
            Write(startOfLog => NS_Utility.INFOHandler_BuildINFOMessage(ClassName(filePath), methodName, message ?? string.Empty, messageToLog: true, startOfLog: startOfLog));
        }

        public static void Error(string message, Exception ex = null, [CallerMemberName] string methodName = "", [CallerFilePath] string filePath = "")
        {
            string text = ex == null ? message ?? string.Empty : message + " " + ex.Message;
            Write(startOfLog => NS_Utility.ERRORHandler_BuildErrorMessage(ClassName(filePath), methodName, ex?.StackTrace ?? string.Empty, text, messageToLog: true));
        }

        public static string GetLogContent(DateTime date, string database)
        {
            string path = LogFilePath(date, database);
            lock (_lock)
            {
                return File.Exists(path) ? File.ReadAllText(path) : string.Empty;
            }
        }

        /// <summary>
        /// Appends the line that buildLine makes; it is told whether the line starts the file.
        /// </summary>
        private static void Write(Func<bool, string> buildLine)
        {
            string path = LogFilePath(DateTime.Now, _threadDatabase.Value);
            lock (_lock)
            {
                Directory.CreateDirectory(_folder);
                File.AppendAllText(path, buildLine(!File.Exists(path)) + Environment.NewLine);
            }
        }

        private static string LogFilePath(DateTime date, string database)
        {
            string name = string.IsNullOrEmpty(database) ? DefaultDatabase : database;
            foreach (char c in Path.GetInvalidFileNameChars())
            {
                name = name.Replace(c, '_');
            }
            return Path.Combine(_folder, $"{name}_{date:yyyy-MM-dd}.log");
        }

        private static string ClassName(string filePath)
        {
            return Path.GetFileNameWithoutExtension(filePath.Replace('\\', '/'));
        }
    }
}
