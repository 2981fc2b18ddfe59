/*
 * Command-line entry point that creates the temp folder, routes Trace output to log4net, and then
 * runs a stop or start of the services based on the first argument. With no arguments it returns
 * after building the manager; an unknown first argument is logged and thrown as
 * NotSupportedException.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace DesktopApplication.Setup.OpusServiceManagement
{
    class Program
    {
        static void Main(string[] args)
        {
            // File.WriteAllText does not create directories, so the folder must exist before the
            // stop run writes its service list there.
            CreateOpusOnlineSetupTempFolder();
            SetupTraceListener();

            var opusServiceManager = new OpusServiceManager();

            if (args.Length == 0)
            {
                return;
            }

            Trace.WriteLine(string.Join(" ", args));

            switch (args[0])
            {
                case "/stop":
                case "-stop":
                    // Migration runs only on stop and only with this exact second argument, before
                    // the services are stopped; a changed logon account applies from the next
                    // start of the service.
                    if (args.Length > 1 && args[1] == "-migrateToLocalService")
                    {
                        opusServiceManager.MigrateServicesToLocalService();
                    }
                    opusServiceManager.StopRunningOpusServices();
                    break;
                case "/start":
                case "-start":
                    opusServiceManager.StartStoppedOpusServices();
                    break;
                default:
                    Trace.WriteLine("Invalid parameters. The only allowed parameters are \"-stop\" and \"-start\"");
                    throw new NotSupportedException(args[0]);
            }
        }

        private static void CreateOpusOnlineSetupTempFolder()
        {
            Directory.CreateDirectory(SetupUtils.GetTempOpusOnlineFolderPath());
        }

        private static void SetupTraceListener()
        {
            var log4NetTraceListener = new Log4netTraceListener();
            Trace.Listeners.Add(log4NetTraceListener);
            Trace.AutoFlush = true;
        }
    }
}
