/*
 * Configures log4net with one size-rolling file appender and a custom SYSINFO level, then writes
 * messages through it under a lock. Setup is meant to run before DoLog, and each call adds another
 * appender to the root. DoLog maps its own six-level enum to log4net levels, while
 * SetupParams.MessageLevel uses a separate three-step scale to pick the root threshold.
 */
using log4net;
using log4net.Appender;
using log4net.Core;
using log4net.Layout;
using log4net.Repository.Hierarchy;
using System.Reflection;

namespace PELMEVEL.Cardio.General
{
    public class Logger
    {
        public enum EMessageLevel : int
        {
            sysInfo = 0,
            error = 1,
            warn = 2,
            notice = 3,
            info = 4,
            debug = 5
        }

        private static object _syncLog = new object();

        /// <summary>
        /// Value 71000 ranks just above log4net's Error (70000), so SYSINFO messages pass every
        /// threshold Log4NetLevel can return.
        /// </summary>
        private static readonly Level _sysInfoLevel = new Level(71000, "SYSINFO");

        public class SetupParams
        {
            public string LogFileName { get; set; }
            public int MessageLevel { get; set; }
            public int MaxLogFiles { get; set; }
            public int MaxLogFileSize { get; set; }

            public Level Log4NetLevel
            {
                get
                {
                    // This 0-2 scale differs from EMessageLevel: with MessageLevel 1 the threshold
                    // is Notice, so notice, warn, error and sysInfo messages are written while
                    // info and debug are dropped. Values outside 0-2 also give Notice.
                    switch (MessageLevel)
                    {
                        case 0: return Level.Error;
                        case 1: return Level.Notice;
                        case 2: return Level.Debug;
                    }
                    return Level.Notice;
                }
            }
            public string MaxLogFileSizeText
            {
                // A bare number with no unit suffix, which log4net reads as a byte count.
                get { return MaxLogFileSize.ToString(); }
            }
        }

        public static void Setup(SetupParams setupParams)
        {
            var hierarchy = (Hierarchy)LogManager.GetRepository();

            // Registers the level in the repository's map so its name is known to this hierarchy.
            hierarchy.LevelMap.Add(_sysInfoLevel);


            var patternLayout = new PatternLayout();
            patternLayout.ConversionPattern = "%date %-7level %message%newline";
            patternLayout.ActivateOptions();

            var roller = new RollingFileAppender();
            roller.AppendToFile = true;
            roller.File = setupParams.LogFileName;
            roller.Layout = patternLayout;
            roller.MaxSizeRollBackups = setupParams.MaxLogFiles;
            roller.MaximumFileSize = setupParams.MaxLogFileSizeText;
            roller.RollingStyle = RollingFileAppender.RollingMode.Size;
            // The active file always keeps LogFileName, and rolled-over files become numbered
            // backups, at most MaxLogFiles of them.
            roller.StaticLogFileName = true;

            // The settings above take effect only once ActivateOptions runs, so it has to come
            // after every property assignment.
            roller.ActivateOptions();
            hierarchy.Root.AddAppender(roller);

            hierarchy.Root.Level = setupParams.Log4NetLevel;
            hierarchy.Configured = true;
        }

        public static void DoLog(EMessageLevel msgLevel, string message)
        {
            lock (_syncLog)
            {
                // Every message goes through the single logger named after this class.
                ILog logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

                Level level;
                switch (msgLevel)
                {
                    case EMessageLevel.sysInfo:
                        level = _sysInfoLevel;
                        break;

                    case EMessageLevel.error:
                        level = Level.Error;
                        break;

                    case EMessageLevel.warn:
                        level = Level.Warn;
                        break;

                    case EMessageLevel.notice:
                        level = Level.Notice;
                        break;

                    case EMessageLevel.info:
                        level = Level.Info;
                        break;

                    // Undefined enum values fall back to Debug.
                    default:
                    case EMessageLevel.debug:
                        level = Level.Debug;
                        break;
                }

                logger.Logger.Log(MethodBase.GetCurrentMethod().DeclaringType, level, message, null);
            }
        }
    }
}
