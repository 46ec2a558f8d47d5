/*
 * Prints messages to the console according to a level set per module. init must run for a module
 * before anything is logged for it, since logLevels is only created there.
 */
using System;
using System.Collections.Generic;

namespace TalleRix.Globals
{
    public class LBKitLog
    {
        /// <summary>
        /// Declaration order matters: WriteLog compares levels numerically, so Off is lowest and
        /// Fatal highest.
        /// </summary>
        public enum Level
        {
            Off, Debug, Info, Warn, Error, Fatal
        }

        public enum ModuleName
        {
            Core=0 ,  DataModel,  Cloud
        };


        private static Dictionary<ModuleName, Level> logLevels;


        /// <summary>
        /// The first level registered for a module stays; later calls for the same module are
        /// ignored.
        /// </summary>
        public static void init(ModuleName moduleName, Level level)
        {
            if (logLevels == null)
                logLevels = new Dictionary<ModuleName, Level>();
            if (!logLevels.ContainsKey(moduleName))
                logLevels.Add(moduleName, level);
        }

        public static void debug(ModuleName module, String msg, String args)
        {

            WriteLog(module, msg, args, Level.Debug);
        }

        public static void warn(ModuleName module, String msg, String args)
        {
            WriteLog(module, msg, args, Level.Warn);
        }

        public static void error(ModuleName module, String msg, String args)
        {
            WriteLog(module, msg, args, Level.Error);
        }

        public static void info(ModuleName module, String msg, String args)
        {
            WriteLog(module, msg, args, Level.Info);
        }

        public static void Fatal(ModuleName module, String msg, String args)
        {
            WriteLog(module, msg, args, Level.Fatal);
        }

        /// <summary>
        /// Message and args are joined with no separator, so callers must add any spacing
        /// themselves.
        /// </summary>
        private static void WriteLog(ModuleName module, String message, String args, Level level)
        {
            

            Level setLevel;

            // A message is printed only when the module's level is not Off and the message's level
            // is at least the module's. A module set to Debug prints every level; one set to Fatal
            // prints only Fatal.
            if (logLevels.ContainsKey(module) &&
                logLevels.TryGetValue(module, out setLevel) &&
                setLevel != Level.Off &&
                level >= setLevel)
            {
                Console.WriteLine(message + args);
            }
        } 
        
    }
}
