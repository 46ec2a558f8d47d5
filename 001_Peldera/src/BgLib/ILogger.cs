/*
 * Logs debug or error text together with a source path and line number.
 */
using System;

namespace Peldera.BgLib {
    public interface ILogger {
        void LogDebug(String message, String path, UInt32 line);
        void LogError(String message, String path, UInt32 line);
    }
}
