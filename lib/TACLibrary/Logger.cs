/*
 * Serializes log writes with one lock. Each line is a local timestamp in sortable form, a tab, and
 * the message; LogException writes the exception's full text.
 */
using System;
using System.IO;
using TACLibrary.Config;

namespace TACLibrary
{
    /// <summary>
    /// Appends messages to TAC.log beside the settings.
    /// </summary>
    public static class Logger
    {
        private static readonly object _lock = new object();

        public static void Log(string message)
        {
            // Any failure, such as a locked file or a folder that can't be created, is swallowed,
            // so logging never throws to the caller.
            try
            {
                lock (_lock)
                {
                    // Creating the folder first lets the very first write succeed; the call does
                    // nothing when the folder already exists.
                    Directory.CreateDirectory(ConfigService.SettingsFolder);
                    File.AppendAllText(Path.Combine(ConfigService.SettingsFolder, "TAC.log"), DateTime.Now.ToString("s") + "\t" + message + Environment.NewLine);
                }
            }
            catch
            {
            }
        }

        public static void LogException(Exception ex)
        {
            Log(ex.ToString());
        }
    }
}
