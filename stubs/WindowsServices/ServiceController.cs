// Stand-in for Windows' service manager (System.ServiceProcess), used when building off Windows.
// The services live in the text file that the environment variable WINDOWS_SERVICES_FILE names,
// one a line: Name|Status|StartName|PathName. Only the members that OpusServiceManager calls are here.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        StartPending = 2,
        StopPending = 3,
        Running = 4,
        ContinuePending = 5,
        PausePending = 6,
        Paused = 7
    }

    public class TimeoutException : SystemException
    {
        public TimeoutException(string message) : base(message)
        {
        }
    }

    public class ServiceController : IDisposable
    {
        public ServiceController(string name)
        {
            ServiceName = name;
        }

        public string ServiceName { get; }

        public string DisplayName => ServicesFile.Find(ServiceName)[ServicesFile.Name];

        public ServiceControllerStatus Status => Enum.Parse<ServiceControllerStatus>(ServicesFile.Find(ServiceName)[ServicesFile.Status]);

        public static ServiceController[] GetServices()
        {
            return ServicesFile.Read().Select(s => new ServiceController(s[ServicesFile.Name])).ToArray();
        }

        public void Start()
        {
            ServicesFile.Change(ServiceName, ServicesFile.Status, nameof(ServiceControllerStatus.Running));
        }

        public void Stop()
        {
            ServicesFile.Change(ServiceName, ServicesFile.Status, nameof(ServiceControllerStatus.Stopped));
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            var deadline = DateTime.UtcNow + timeout;
            while (Status != desiredStatus)
            {
                if (DateTime.UtcNow > deadline)
                {
                    throw new TimeoutException("Time out has expired and the operation has not been completed.");
                }
                Thread.Sleep(100);
            }
        }

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// The services file: every call reads it afresh and every change writes it back, so separate
    /// runs of the tool see one machine. Unset variable or missing file: no services installed.
    /// </summary>
    internal static class ServicesFile
    {
        public const int Name = 0, Status = 1, StartName = 2, PathName = 3;

        private static string FilePath => Environment.GetEnvironmentVariable("WINDOWS_SERVICES_FILE");

        public static List<string[]> Read()
        {
            if (string.IsNullOrEmpty(FilePath) || !File.Exists(FilePath))
            {
                return new List<string[]>();
            }
            return File.ReadAllLines(FilePath).Where(l => l.Length > 0).Select(l => l.Split('|', 4)).ToList();
        }

        /// <summary>
        /// Service names are case-insensitive, as on Windows.
        /// </summary>
        public static bool IsNamed(string[] service, string name)
        {
            return string.Equals(service[Name], name, StringComparison.OrdinalIgnoreCase);
        }

        public static string[] Find(string name, List<string[]> services = null)
        {
            return (services ?? Read()).FirstOrDefault(s => IsNamed(s, name))
                ?? throw new InvalidOperationException("Service " + name + " was not found on computer '.'.");
        }

        public static void Change(string name, int field, string value)
        {
            var services = Read();
            Find(name, services)[field] = value;
            File.WriteAllLines(FilePath, services.Select(s => string.Join("|", s)));
        }
    }
}
