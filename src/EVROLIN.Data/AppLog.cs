/*
 * Appends one timestamped line, "time type: message", to App_Data/AppLog.txt. The lock serializes
 * writers within this process, and DateTime.Now is formatted by the current culture.
 */
using System;
using System.IO;
using System.Web;

namespace EVROLIN.Data
{
    public static class AppLog
    {
        public enum LogMessageType
        {
            Info
        }

        public static void Write(string message, LogMessageType type)
        {
            lock (typeof(AppLog))
            {
                File.AppendAllText(Path.Combine(HttpRuntime.AppDomainAppPath, "App_Data", "AppLog.txt"), DateTime.Now + " " + type + ": " + message + Environment.NewLine);
            }
        }
    }
}
