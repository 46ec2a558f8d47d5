using System;
using System.IO;
using System.Runtime.CompilerServices;
using log4net;

namespace Peldera
{
    /// <summary>
    /// Writes log lines through log4net; the category names the logger.
    /// </summary>
    public static class Logging
    {
        public enum Level { Verbose, Debug, Information, Warning, Error }

        static log4net.Core.Level ToLog4Net(Level level)
        {
            switch (level)
            {
                case Level.Verbose: return log4net.Core.Level.Verbose;
                case Level.Debug: return log4net.Core.Level.Debug;
                case Level.Information: return log4net.Core.Level.Info;
                case Level.Warning: return log4net.Core.Level.Warn;
                default: return log4net.Core.Level.Error;
            }
        }

        public static void Log(string category, Level level, string message, [CallerFilePath] string path = "", [CallerLineNumber] uint line = 0)
        {
            if (!string.IsNullOrEmpty(path))
                message = string.Format("{0} ({1}:{2})", message, Path.GetFileName(path.Replace('\\', '/')), line);
            LogManager.GetLogger(category).Logger.Log(typeof(Logging), ToLog4Net(level), message, null);
        }

        public static void Debug(string category, string message, [CallerFilePath] string path = "", [CallerLineNumber] int line = 0)
        {
            Log(category, Level.Debug, message, path, (uint)line);
        }

        public static void LogException(string category, Exception exception)
        {
            LogManager.GetLogger(category).Logger.Log(typeof(Logging), log4net.Core.Level.Error, exception.Message, exception);
        }
    }
}
