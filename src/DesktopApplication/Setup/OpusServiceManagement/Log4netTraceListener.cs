/*
 * Sends everything written through System.Diagnostics.Trace to log4net at Info level. Write and
 * WriteLine both pass the message as its own log entry, so a Write followed by a WriteLine
 * produces two entries rather than one joined line.
 */
using System.Diagnostics;
using System.Linq;
using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Repository.Hierarchy;

namespace DesktopApplication.Setup.OpusServiceManagement
{
    public class Log4netTraceListener : TraceListener
    {
        private readonly ILog _logger;

        public Log4netTraceListener()
        {
            _logger = LogManager.GetLogger("OpusServiceManagement");
        }

        /// <summary>
        /// Loads log4net settings from the application's XML configuration, then redirects the
        /// first FileAppender on the root logger to logPath. First() throws if the root logger has
        /// no FileAppender, and ActivateOptions is needed so the changed File path is opened.
        /// </summary>
        public Log4netTraceListener(string logPath) : this()
        {
            XmlConfigurator.Configure();

            var fileAppender = (LogManager.GetRepository() as Hierarchy).Root.Appenders.OfType<FileAppender>().First();
                fileAppender.File = logPath;
            fileAppender.ActivateOptions();
        }
    

        public Log4netTraceListener(ILog logger) 
        {
            _logger = logger;
        }

        public override void Write(string message)
        {
            _logger.Info(message);
        }

        public override void WriteLine(string message)
        {
            _logger.Info(message);
        }
    }
}
