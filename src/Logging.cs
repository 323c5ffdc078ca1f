/*
 * A single process-wide logger that prefixes each message with the mod name and drops messages
 * above the configured verbosity. The two-argument GetLogger creates it and must run first. Later
 * calls with arguments return the existing logger unchanged, and the no-argument GetLogger throws
 * until the logger exists.
 */
using System;

namespace soldavex.ValheimMods {
    public class Logging {
        private static Logging _logger;

        /// <summary>
        /// Higher numbers are more verbose. With LogLevel 3 (INFO), Info, Warning, Error and
        /// Critical print, while Debug and Trace are dropped.
        /// </summary>
        public const int TRACE    = 5;
        public const int DEBUG    = 4;
        public const int INFO     = 3;
        public const int WARNING  = 2;
        public const int ERROR    = 1;
        public const int CRITICAL = 0;
        public int LogLevel { get; set; }
        public String ModName { get; set; } 


        private Logging(int level, String name) {
            LogLevel = level;
            ModName = name;
        }

        public static Logging GetLogger(int level, String name) {
            if (_logger == null) _logger = new Logging(level, name);
            return _logger;
        }

        public static Logging GetLogger() {
            if (_logger == null) throw new NullReferenceException("Logger not initialized");
            return _logger;
        }

        public void Trace(string msg) {
            if (LogLevel >= Logging.TRACE) UnityEngine.Debug.Log(Message(msg));
        }
        public void Debug(string msg) {
            if (LogLevel >= Logging.DEBUG) UnityEngine.Debug.Log(Message(msg));
        }

        public void Info(string msg) {
            if (LogLevel >= Logging.INFO) UnityEngine.Debug.Log(Message(msg));
        }

        public void Warning(string msg) {
            // Yes, this is how to get a yellow log.
            if (LogLevel >= Logging.WARNING) UnityEngine.Debug.LogWarning(Message(msg));
        }
        public void Error(string msg) {
            // Yes, this is how to get a yellow log.
            if (LogLevel >= Logging.ERROR) UnityEngine.Debug.LogWarning(Message(msg));
        }

        public void Error(Exception e) { Error(e, false); }
        /// <summary>
        /// With stackTrace set to true, the trace goes out as a second warning line; otherwise only
        /// the message is logged.
        /// </summary>
        public void Error(Exception e, bool stackTrace) {
            // Yes, this is how to get a yellow log.
            if (LogLevel >= Logging.ERROR) {
                UnityEngine.Debug.LogWarning(Message(e.Message));
                if (stackTrace) UnityEngine.Debug.LogWarning(e.StackTrace);
            }
        }

        // Log an exception as a critical error.
        public void Critical(Exception e) {
            // Any LogLevel of zero or more lets critical messages through; only a negative level
            // silences them.
            if (LogLevel >= Logging.CRITICAL) {
                UnityEngine.Debug.LogError(Message(e.Message));
                UnityEngine.Debug.LogError(e.StackTrace);
            }
        }
        /// <summary>
        /// With ModName "MyMod", Message("ready") returns "MyMod: ready".
        /// </summary>
        private string Message(string msg) {
            return ModName + ": " + msg;
        }
    }
}
