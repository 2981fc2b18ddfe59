/*
 * Stops the running Windows services whose names begin with "OpusOnline ", first writing their
 * names to a file in the user's temp folder, and can later start exactly those services again from
 * that file. The file is the only state shared between a stop run and a start run, which happen as
 * separate process invocations, so the stop side must write it before stopping anything and the
 * start side deletes it only once every start has returned. Stopping falls back to killing the
 * service's process when the stop command fails or times out. The logon account of each matching
 * service can also be switched to LocalService.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.ServiceProcess;

namespace DesktopApplication.Setup.OpusServiceManagement
{
    public class OpusServiceManager
    {
        /// <summary>
        /// Compared against the WMI StartName property and passed to Win32_Service.Change as the
        /// new logon account.
        /// </summary>
        private const string LocalServiceAccount = "NT AUTHORITY\\LocalService";
        
        private readonly string _filePath;
        /// <summary>
        /// A lazy filter over the service array fetched once in the constructor, so services
        /// installed after construction are never seen.
        /// </summary>
        private readonly IEnumerable<ServiceController> _opusServiceControllers;
        
        public OpusServiceManager()
        {
            _filePath = SetupUtils.GetTempOpusOnlineFilePath();
            _opusServiceControllers = GetOpusServiceControllers();
        }

        public void StopRunningOpusServices()
        {
            Trace.WriteLine("OpusServiceManager::StopRunningOpusServices \n");

            // Names are copied into a list first, so the file contents and the stop loop use the
            // same set of services.
            var runningOpusServices = _opusServiceControllers
                .Where(s => s.Status == ServiceControllerStatus.Running).Select(s => s.ServiceName).ToList();

            // With nothing running, no file is written, so a following start run does nothing
            // unless a file is left over from an earlier run.
            if (runningOpusServices.Count == 0)
            {
                Trace.WriteLine("No running Opus services");
                return;
            }

            try
            {
                Trace.WriteLine("Writing to file: " + _filePath);
                // Newline-joined, e.g. services "OpusOnline A" and "OpusOnline B" give "OpusOnline
                // A\r\nOpusOnline B".
                var joined = string.Join(Environment.NewLine, runningOpusServices);
                Trace.WriteLine("Running Opus services: \n " + joined);
                // The list is written before any stop command, and a write failure is rethrown so
                // that no service gets stopped without a record to restart it from.
                File.WriteAllText(_filePath, joined);
            }
            catch (Exception e)
            {
                Trace.WriteLine("Error writing file: " + e.ToString());
                throw;
            }

            foreach (var serviceName in runningOpusServices)
            {
                StopService(serviceName);
            }
        }

        public void StartStoppedOpusServices()
        {
            string serviceNames = "";
            Trace.WriteLine("OpusServiceManager::StartStoppedOpusServices \n");

            try
            {
                if (!File.Exists(_filePath))
                {
                    Trace.WriteLine("File doesn't exist. No Opus services to restart");
                    return;
                }

                Trace.WriteLine("Reading file: " + _filePath);
                serviceNames = File.ReadAllText(_filePath);
                Trace.WriteLine("Read: " + serviceNames);
            }
            catch (Exception e)
            {
                Trace.WriteLine("Error reading/deleting file: " + e.ToString());
                throw;
            }

            // Splitting on the characters '\r' and '\n' with RemoveEmptyEntries drops the empty
            // piece between them, so "A\r\nB" yields exactly ["A", "B"].
            var services = serviceNames.Split(Environment.NewLine.ToCharArray(), StringSplitOptions.RemoveEmptyEntries);

            // An empty or whitespace-free-but-blank file returns here without deleting it.
            if (!services.Any())
            {
                Trace.WriteLine("No Opus services to restart");
                return;
            }

            foreach (var serviceName in services)
            {
                StartService(serviceName);
            }

            // Reached only if every StartService call returns; a start timeout throws first and
            // leaves the file, so a rerun tries the same list again.
            File.Delete(_filePath);
        }

        /// <summary>
        /// The result of each change is discarded, so a service that cannot be found or changed is
        /// passed over without notice.
        /// </summary>
        public void MigrateServicesToLocalService()
        {
            foreach (var serviceController in _opusServiceControllers)
            {
                TryChangeServiceLogonAccount(serviceController.ServiceName, LocalServiceAccount, out _);
            }
        }

        /// <summary>
        /// Finds the service through WMI Win32_Service and returns false when it does not exist,
        /// leaving result at 0. It returns true without changes if StartName already equals
        /// accountName. Otherwise it calls Change with only StartName set, and success means the
        /// ReturnValue output is 0.
        /// </summary>
        private static bool TryChangeServiceLogonAccount(string serviceName, string accountName, out uint result)
        {
            result = 0;
            using (var searcher = new ManagementObjectSearcher($"SELECT * FROM Win32_Service WHERE Name = '{EscapeWqlString(serviceName)}'"))
            {
                var service = searcher.Get().Cast<ManagementObject>().FirstOrDefault();
                if (service == null)
                {
                    return false;
                }

                // Already runs under accountName
                if (service["StartName"]?.ToString() == accountName)
                {
                    return true;
                }

                var inParams = service.GetMethodParameters("Change");
                inParams["StartName"] = accountName;

                var outParams = service.InvokeMethod("Change", inParams, null);
                result = (uint) (outParams?["ReturnValue"] ?? 1);

                return result == 0;
            }
        }

        /// <summary>
        /// Doubles backslashes, then escapes single quotes, so the name fits inside a quoted WQL
        /// literal: O'Neil becomes O\'Neil. A null value stays null.
        /// </summary>
        private static string EscapeWqlString(string value)
        {
            return value?.Replace("\\", "\\\\").Replace("'", "\\'");
        }

        /// <summary>
        /// Reading DisplayName forces a lookup of the service, which throws
        /// InvalidOperationException when no service has that name.
        /// </summary>
        private bool IsServiceInstalled(string serviceName)
        {
            using (var service = new ServiceController(serviceName))
            {
                try
                {
                    var _ = service.DisplayName;
                    return true;
                }
                catch (InvalidOperationException)
                {
                    return false;
                }
            }
        }

        private IEnumerable<ServiceController> GetOpusServiceControllers()
        {
            var allServices = ServiceController.GetServices();
            // Ordinal-by-culture, case-sensitive prefix match that includes the trailing space.
            return allServices.Where(s => s.ServiceName.StartsWith("OpusOnline "));
        }

        /// <summary>
        /// Only a Stopped service gets a Start command and only a Running one returns early; any
        /// other state skips the command and just waits up to 30 seconds for Running. An
        /// InvalidOperationException from the status read or from Start is logged as not installed
        /// and ends the call without waiting. A timeout is rethrown, which stops the remaining
        /// starts in StartStoppedOpusServices.
        /// </summary>
        private void StartService(string serviceName)
        {
            Trace.WriteLine("Starting service " + serviceName + ".");
            using (var service = new ServiceController(serviceName))
            {
                var timeout = TimeSpan.FromSeconds(30);

                try
                {
                    switch (service.Status)
                    {
                        case ServiceControllerStatus.Stopped:
                            Trace.WriteLine("Sending start command to service");
                            service.Start();
                            break;
                        case ServiceControllerStatus.Running:
                            Trace.WriteLine("Service " + serviceName + " is already running.");
                            return;
                    }
                }
                catch (InvalidOperationException)
                {
                    Trace.WriteLine("StartService: Service " + serviceName + " not installed.");
                    return;
                }

                try
                {
                    service.WaitForStatus(ServiceControllerStatus.Running, timeout);
                    Trace.WriteLine("Service start finished.");
                }
                catch (System.ServiceProcess.TimeoutException)
                {
                    Trace.WriteLine("The service failed to start within " + timeout.TotalMilliseconds + "ms. This should not happen, and is to be considered a bug.");
                    throw;
                }
            }
        }

        /// <summary>
        /// Only a Running service gets a Stop command; Stopped returns at once and other states go
        /// straight to waiting. InvalidOperationException must be caught before the general
        /// Exception, which tries to kill the process and then still waits. After a 10 second
        /// timeout the process is killed; the timeout is rethrown only when no process was killed,
        /// ending the stop loop in StopRunningOpusServices. Any other exception during the wait is
        /// logged and swallowed.
        /// </summary>
        private void StopService(string serviceName)
        {
            Trace.WriteLine("Stopping service " + serviceName + ".");
            using (var service = new ServiceController(serviceName))
            {

                try
                {
                    switch (service.Status)
                    {
                        case ServiceControllerStatus.Stopped:
                            Trace.WriteLine("Service " + serviceName + " was already stopped.");
                            return;
                        case ServiceControllerStatus.Running:
                            Trace.WriteLine("Sending stop command to service");
                            service.Stop();
                            break;
                    }
                }
                catch (InvalidOperationException)
                {
                    Trace.WriteLine("StopService: Service " + serviceName + " not installed.");
                    return;
                }
                catch (Exception)
                {
                    Trace.WriteLine("Service was unable to handle command. Kill process");
                    TryTerminateServiceProcess(serviceName);
                }

                var timeout = TimeSpan.FromSeconds(10);

                try
                {
                    Trace.WriteLine("Waiting for service "
                                     + serviceName + " to stop.");
                    service.WaitForStatus(ServiceControllerStatus.Stopped,
                                       timeout);
                    Trace.WriteLine("Service " + serviceName + " stopped.");
                }
                catch (System.ServiceProcess.TimeoutException)
                {
                    Trace.WriteLine("The service failed to stop within " + timeout.TotalMilliseconds + "ms. This should not happen, and is to be considered a bug.");
                    Trace.WriteLine("Attempting to kill process");
                    if (!TryTerminateServiceProcess(serviceName))
                    {
                        throw;
                    }
                }
                catch (Exception ex)
                {
                    Trace.WriteLine("Exception while trying to stop service. Excetion: " + ex.ToString());
                }
            }
        }

        /// <summary>
        /// Looks up the service's PathName through WMI and kills every process named
        /// "Opus.Online.OnlineBooking.Backend.Service" whose main module file equals that path with
        /// surrounding quotes trimmed, e.g. "\"C:\\x\\svc.exe\"" becomes C:\x\svc.exe. It returns
        /// true only when at least one process was killed.
        /// </summary>
        private bool TryTerminateServiceProcess(string serviceName)
        {
            using (var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_Service WHERE Name = '" + EscapeWqlString(serviceName) + "'"))
            {
                var collection = searcher.Get().Cast<ManagementBaseObject>().Where(mbo => mbo.Properties["Name"].Value.Equals(serviceName));
                if (!collection.Any())
                {
                    Trace.WriteLine("Service " + serviceName + " could not be found");
                    return false;
                }

                var path = collection.First().Properties["PathName"].Value.ToString();
                Trace.WriteLine("Service is running from " + path + ".");

                var numberOfProcessesTerminated = 0;

                foreach (Process p in Process.GetProcessesByName("Opus.Online.OnlineBooking.Backend.Service"))
                {
                    using (p)
                    {
                        // Equals is an exact, case-sensitive comparison, so a path differing only
                        // in letter case does not match.
                        if (p.Modules[0].FileName.Equals(path.Trim('"')))
                        {
                            p.Kill();
                            numberOfProcessesTerminated++;
                        }
                    }
                }
                Trace.WriteLine(numberOfProcessesTerminated + " processes terminated.");

                return numberOfProcessesTerminated > 0;
            }
        }
    }
}
