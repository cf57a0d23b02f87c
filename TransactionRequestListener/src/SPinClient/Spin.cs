/*
 * Holds the process-wide state that Program fills at start-up and SpinClient reads. It also writes
 * timestamped log lines to the console and, when a log file is set, to that file as well.
 */
using System;
using System.Collections.Generic;
using System.IO;
using TransactionRequestListener.Cache;
using TransactionRequestListener.SPinClient.DTOs;

namespace TransactionRequestListener.SPinClient
{
    /// <summary>The program's shared state: its log, its terminals and what is still to be sent to the plug-in.</summary>
    public static class Spin
    {
        private static readonly object LogLock = new object();

        public static string LogFile { get; set; }
        public static List<Terminal> Terminals { get; set; } = new List<Terminal>();
        public static ObjectsToSendCache ObjectsToSendCache { get; set; }
        public static ObjectsToSendStateQueue ObjectsToSendStateQueue { get; set; }

        public static void Write(string message)
        {
            var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {message}";
            // The lock keeps each line from concurrent callers whole, and in the same order on the
            // console and in the file.
            lock (LogLock)
            {
                Console.WriteLine(line);
                if (!string.IsNullOrEmpty(LogFile))
                    File.AppendAllText(LogFile, line + Environment.NewLine);
            }
        }
    }
}
