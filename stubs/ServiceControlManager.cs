/*
 * Stand-in for the Windows Service Control Manager and InstallUtil's installers, used only in
 * non-Windows builds (Mono's classes throw NotImplementedException). Each installed service is a
 * text file named after it in the folder SCM_STANDIN_DIR (default: scm-standin in the temp folder):
 * its first line is the status name and the lines after it are what ServiceInstaller wrote.
 */
using System;
using System.Collections;
using System.Configuration.Install;
using System.IO;

namespace System.ServiceProcess
{
    public class ServiceController
    {
        private ServiceControllerStatus m_status;

        public string ServiceName { get; set; }

        internal static string FileOf(string serviceName)
        {
            string dir = Environment.GetEnvironmentVariable("SCM_STANDIN_DIR");
            if (string.IsNullOrEmpty(dir))
            {
                dir = Path.Combine(Path.GetTempPath(), "scm-standin");
            }
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, serviceName);
        }

        private string[] ReadLines()
        {
            string file = FileOf(ServiceName);
            if (!File.Exists(file))
            {
                throw new InvalidOperationException(string.Format("Service {0} was not found on computer '.'.", ServiceName));
            }
            return File.ReadAllLines(file);
        }

        public void Refresh()
        {
            m_status = (ServiceControllerStatus)Enum.Parse(typeof(ServiceControllerStatus), ReadLines()[0]);
        }

        public ServiceControllerStatus Status
        {
            get { Refresh(); return m_status; }
        }

        private void SetStatus(ServiceControllerStatus status)
        {
            string[] lines = ReadLines();
            lines[0] = status.ToString();
            File.WriteAllLines(FileOf(ServiceName), lines);
        }

        /// <summary>
        /// Start and Stop only rewrite the status line: there is no StartPending or StopPending
        /// phase and no exception when the service is already in that state, whereas the real
        /// ServiceController throws InvalidOperationException in that case.
        /// </summary>
        public void Start()
        {
            SetStatus(ServiceControllerStatus.Running);
        }

        public void Stop()
        {
            SetStatus(ServiceControllerStatus.Stopped);
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            DateTime end = DateTime.Now + timeout;
            while (Status != desiredStatus)
            {
                if (DateTime.Now >= end)
                {
                    throw new TimeoutException("Time out has expired and the operation has not been completed.");
                }
                System.Threading.Thread.Sleep(250);
            }
        }
    }

    public class ServiceInstaller : Installer
    {
        public string Description { get; set; }
        public string DisplayName { get; set; }
        public string ServiceName { get; set; }
        public ServiceStartMode StartType { get; set; }

        public override void Install(IDictionary stateSaver)
        {
            File.WriteAllLines(ServiceController.FileOf(ServiceName), new string[] {
                ServiceControllerStatus.Stopped.ToString(),
                "DisplayName=" + DisplayName,
                "Description=" + Description,
                "StartType=" + StartType });
        }

        public override void Uninstall(IDictionary savedState)
        {
            File.Delete(ServiceController.FileOf(ServiceName));
        }
    }

    public class ServiceProcessInstaller : Installer
    {
        public ServiceAccount Account { get; set; }
        public string Password { get; set; }
        public string Username { get; set; }
    }
}

namespace System.Diagnostics
{
    public class EventLogInstaller : Installer
    {
        public int CategoryCount { get; set; }
        public string CategoryResourceFile { get; set; }
        public string Log { get; set; }
        public string MessageResourceFile { get; set; }
        public string ParameterResourceFile { get; set; }
        public string Source { get; set; }

        /// <summary>
        /// CategoryCount and the three resource files are ignored here, while the real
        /// EventLogInstaller registers them with the new source.
        /// </summary>
        public override void Install(IDictionary stateSaver)
        {
            if (!EventLog.SourceExists(Source))
            {
                EventLog.CreateEventSource(Source, Log);
            }
        }

        public override void Uninstall(IDictionary savedState)
        {
            EventLog.DeleteEventSource(Source);
        }
    }
}
