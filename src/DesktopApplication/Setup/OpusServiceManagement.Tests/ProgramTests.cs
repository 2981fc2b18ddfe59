/*
 * Tests run the setup program end to end by invoking its assembly entry point with command-line
 * flags, then checking the services file and the record file it leaves behind. Each test instance
 * creates its own temp folder and points TMPDIR and WINDOWS_SERVICES_FILE at it. Seed and Services
 * write and read the services, so each assertion compares plain Name|Status lines.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using Xunit;

// Environment, Trace listeners and log4net are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DesktopApplication.Setup.OpusServiceManagement.Tests
{
    /// <summary>
    /// Runs the program through its entry point, each test against its own services file
    /// (WINDOWS_SERVICES_FILE, read by the stand-in in stubs/) and its own temp folder.
    /// </summary>
    public class ProgramTests
    {
        /// <summary>
        /// The field initializer runs before the constructor body, so the folder exists before the
        /// environment variables name it.
        /// </summary>
        private readonly string _folder = Directory.CreateTempSubdirectory().FullName;

        public ProgramTests()
        {
            // These variables are process-wide, so each new test instance overwrites the previous
            // test's values.
            Environment.SetEnvironmentVariable("TMPDIR", _folder);
            Environment.SetEnvironmentVariable("WINDOWS_SERVICES_FILE", ServicesFile);
        }

        private string ServicesFile => Path.Combine(_folder, "services.txt");

        /// <summary>
        /// The property is evaluated on every access, so it follows the environment that the
        /// current test's constructor set.
        /// </summary>
        private static string RecordFile => SetupUtils.GetTempOpusOnlineFilePath();

        private static void Run(params string[] args)
        {
            try
            {
                // Reflection wraps any exception thrown by Main in a TargetInvocationException.
                typeof(SetupUtils).Assembly.EntryPoint.Invoke(null, new object[] { args });
            }
            catch (TargetInvocationException e)
            {
                // Rethrowing the inner exception keeps its original stack trace, so Assert.Throws
                // sees the program's own exception type.
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
            }
        }

        /// <summary>
        /// Seeds "Name|Status" lines under the LocalSystem logon; Services() reads them back so.
        /// </summary>
        private void Seed(params string[] services)
        {
            File.WriteAllLines(ServicesFile, services.Select(s => s + "|LocalSystem|/opt/svc"));
        }

        private string[] Services()
        {
            // Only the exact LocalSystem suffix is removed, so migrated lines keep their new logon
            // and path, as the migrate test expects.
            return File.ReadAllLines(ServicesFile).Select(s => s.Replace("|LocalSystem|/opt/svc", "")).ToArray();
        }

        [Fact]
        public void StopStopsRunningOpusServicesAndRecordsThem()
        {
            // Only running services named with the exact prefix "OpusOnline " are expected to
            // stop. "opusonline D" differs in case and "OpusOnlineE" lacks the space, so both stay
            // running.
            Seed("OpusOnline A|Running", "OpusOnline B|Running", "OpusOnline C|Stopped", "Spooler|Running", "opusonline D|Running", "OpusOnlineE|Running");

            Run("-stop");

            Assert.Equal(new[] { "OpusOnline A|Stopped", "OpusOnline B|Stopped", "OpusOnline C|Stopped", "Spooler|Running", "opusonline D|Running", "OpusOnlineE|Running" }, Services());
            // The record holds only the services this run stopped, in file order.
            Assert.Equal(new[] { "OpusOnline A", "OpusOnline B" }, File.ReadAllLines(RecordFile));
        }

        [Fact]
        public void StopWithNoOpusServiceRunningKeepsTheEarlierRecord()
        {
            Seed("OpusOnline C|Stopped", "Spooler|Running");
            // An earlier record must survive a stop that finds nothing running.
            File.WriteAllText(RecordFile, "OpusOnline X");

            Run("-stop");

            Assert.Equal(new[] { "OpusOnline C|Stopped", "Spooler|Running" }, Services());
            Assert.Equal("OpusOnline X", File.ReadAllText(RecordFile));
        }

        [Fact]
        public void MigrateMovesEveryOpusServiceToLocalServiceThenStops()
        {
            // The apostrophe in the name exercises quoting in the service query.
            Seed("OpusOnline A|Running", "OpusOnline B|Stopped", "OpusOnline O'Brien|Stopped", "Spooler|Running");

            Run("-stop", "-migrateToLocalService");

            Assert.Equal(new[]
            {
                @"OpusOnline A|Stopped|NT AUTHORITY\LocalService|/opt/svc",
                @"OpusOnline B|Stopped|NT AUTHORITY\LocalService|/opt/svc",
                @"OpusOnline O'Brien|Stopped|NT AUTHORITY\LocalService|/opt/svc",
                "Spooler|Running"
            }, Services());
            // Every Opus service is migrated, but only A is recorded, because only A was running.
            Assert.Equal(new[] { "OpusOnline A" }, File.ReadAllLines(RecordFile));
        }

        [Fact]
        public void StartStartsTheRecordedServicesAndDeletesTheRecord()
        {
            Seed("OpusOnline A|Stopped", "OpusOnline B|Stopped");
            // The record holds a blank line and a name with no installed service, and both are
            // skipped without failing.
            File.WriteAllText(RecordFile, "OpusOnline A\n\nOpusOnline Gone\n");

            Run("-start");

            Assert.Equal(new[] { "OpusOnline A|Running", "OpusOnline B|Stopped" }, Services());
            Assert.False(File.Exists(RecordFile));

            // A second start, with the record gone, changes nothing and does not throw.
            Run("-start");

            Assert.Equal(new[] { "OpusOnline A|Running", "OpusOnline B|Stopped" }, Services());
        }

        [Fact]
        public void OtherFirstArgumentThrowsAndNoArgumentDoesNothing()
        {
            Seed("OpusOnline A|Running");

            // The stop flag must come first; any other first argument is rejected.
            Assert.Throws<NotSupportedException>(() => Run("-migrateToLocalService", "-stop"));
            Run();

            Assert.Equal(new[] { "OpusOnline A|Running" }, Services());
            Assert.False(File.Exists(RecordFile));
        }

        [Fact]
        public void TraceLinesReachTheConfiguredLogAndTheGivenLogPath()
        {
            var log = Path.Combine(AppContext.BaseDirectory, "OpusServiceManagement.log");
            // The log may already hold text from earlier runs, so only the part written after its
            // old length is checked.
            var before = File.Exists(log) ? File.ReadAllText(log).Length : 0;

            // No services file was seeded, so no services exist and the program logs that none are
            // running.
            Run("-stop");

            var written = File.ReadAllText(log).Substring(before);
            Assert.Contains("OpusServiceManager::StopRunningOpusServices", written);
            Assert.Contains("No running Opus services", written);

            var otherLog = Path.Combine(_folder, "other.log");
            var listener = new Log4netTraceListener(otherLog);
            Trace.Listeners.Add(listener);
            Trace.WriteLine("A line for the other log");
            // Removing the listener stops later tests from writing into this folder's log.
            Trace.Listeners.Remove(listener);
            Assert.Contains("A line for the other log", File.ReadAllText(otherLog));
        }
    }
}
