using System;
using System.Collections;
using System.Configuration.Install;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text.RegularExpressions;
using System.Threading;
using SqlServerStandIn;
using Xunit;

// Every test writes the one settings file that ReadConfig reads.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AcServerWatcher.Tests
{
    /// <summary>Calls OnStart and OnStop as the service host does.</summary>
    public class HostedWatcher : ACServerWatcher
    {
        /// <summary>
        /// Begin passes an empty argument array, so the watcher starts as it would with no start
        /// parameters.
        /// </summary>
        public void Begin() { OnStart(new string[0]); }
        public void End() { OnStop(); }
    }

    /// <summary>Per test: fresh SCM and event-log folders, the SQL Server stand-in on a free port and AccessServer installed as Stopped.</summary>
    public abstract class WatcherFixture : IDisposable
    {
        /// <summary>
        /// The warning logged when a probe cannot reach the server. Tests count it to show that one
        /// outage logs it only once.
        /// </summary>
        protected const string Unreachable = "Não foi possível estabelecer uma conecção ao SQL Server";
        /// <summary>
        /// A new folder for each fixture instance, so files left by one test never reach the next;
        /// Dispose deletes it with all its contents.
        /// </summary>
        protected readonly string m_dir = Path.Combine(Path.GetTempPath(), "acwatcher-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Port 0 lets Start take a free port, which m_server.Port then holds for WriteSettings and
        /// the assertions. The login and password match WriteSettings' defaults, and the database
        /// defaults to master, matching the dbname in the settings.
        /// </summary>
        protected readonly TdsServer m_server = new TdsServer(0, "watcher", "s3cret");
        /// <summary>
        /// This machine-wide path is outside m_dir, so Dispose deletes it separately. A test that
        /// never calls WriteSettings therefore runs with no settings file.
        /// </summary>
        protected readonly string m_configFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Jalridor", "ACServerWatcher", "ACWatcherConfig.xml");
        protected HostedWatcher m_watcher;

        protected WatcherFixture()
        {
            Directory.CreateDirectory(Path.Combine(m_dir, "scm"));
            Environment.SetEnvironmentVariable("SCM_STANDIN_DIR", Path.Combine(m_dir, "scm"));
            // The ev folder is not created here; Log returns an empty string until something has
            // been written.
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + Path.Combine(m_dir, "ev"));
            SetStatus("Stopped");
            Directory.CreateDirectory(Path.GetDirectoryName(m_configFile));
            m_server.Start();
        }

        /// <summary>
        /// Passing servicename null leaves out the servicename element, giving incomplete settings.
        /// The password is encrypted with the same passphrase the tests give MainMod, so
        /// WriteSettings(password: "errada") sends a wrong password that the server refuses.
        /// </summary>
        protected void WriteSettings(string password = "s3cret", string servicename = "AccessServer")
        {
            File.WriteAllText(m_configFile, string.Format(
                "<config><sqlserver>127.0.0.1,{0}</sqlserver><login>watcher</login><password>{1}</password>" +
                "<dbname>master</dbname>{2}<intervalo>1</intervalo><timeout>2</timeout></config>",
                m_server.Port, MainMod.EncryptData(password, "CONFIG_PASSWORD_PLACEHOLDER"),
                servicename == null ? "" : "<servicename>" + servicename + "</servicename>"));
        }

        protected void StartWatcher()
        {
            m_watcher = new HostedWatcher();
            m_watcher.Begin();
        }

        /// <summary>
        /// A file caught while empty yields an empty string. That matches no status, so WaitFor
        /// simply polls again.
        /// </summary>
        protected string Status()
        {
            // Read as text, since the stand-in may be rewriting the file at that moment and leave it empty.
            return File.ReadAllText(Path.Combine(m_dir, "scm", "AccessServer")).Split('\n')[0];
        }

        /// <summary>Sets AccessServer's status by hand, as the README registers it.</summary>
        protected void SetStatus(string status)
        {
            // The whole file is overwritten with just the status line, which is the only line
            // ServiceController reads.
            File.WriteAllText(Path.Combine(m_dir, "scm", "AccessServer"), status + "\n");
        }

        protected string Log()
        {
            string dir = Path.Combine(m_dir, "ev", "Application");
            // Joins every .log file under ev/Application. A missing folder, before anything is
            // logged or after a test removes it, gives an empty string.
            return Directory.Exists(dir) ? string.Concat(Directory.GetFiles(dir, "*.log").Select(File.ReadAllText)) : "";
        }

        protected int Count(string text)
        {
            return Regex.Matches(Log(), Regex.Escape(text)).Count;
        }

        protected static void WaitFor(Func<bool> condition, string what)
        {
            // Polls every 100 ms for up to 30 s. The condition is checked before the deadline, so
            // one that turns true on the last poll still passes.
            DateTime end = DateTime.Now.AddSeconds(30);
            while (!condition())
            {
                Assert.True(DateTime.Now < end, "Esperou em vão: " + what);
                Thread.Sleep(100);
            }
        }

        public void Dispose()
        {
            // m_watcher is null in tests that never start the watcher, such as the installer
            // tests. Stopping the watcher before the server keeps later probes from acting on a
            // teardown outage.
            if (m_watcher != null)
            {
                m_watcher.End();
            }
            m_server.Stop();
            File.Delete(m_configFile);
            Directory.Delete(m_dir, true);
        }
    }

    public class StartAndSettingsTests : WatcherFixture
    {
        [Fact]
        public void StartLogsServerDatabaseAndService()
        {
            WriteSettings();
            StartWatcher();
            // The log is read right after Begin without waiting, so these lines must already be
            // written when OnStart returns.
            string log = Log();
            Assert.Contains("ACServer Watcher Arrancou e verificando ligações", log);
            Assert.Contains("SQL Server: 127.0.0.1," + m_server.Port, log);
            Assert.Contains("SQL DB: master", log);
            Assert.Contains("Serviço: AccessServer", log);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void MissingOrIncompleteSettingsLogWarningAndRunNoProbe(bool withoutServicename)
        {
            // With false no settings file exists at all, because the previous test's Dispose
            // removed it; with true the file lacks servicename.
            if (withoutServicename)
            {
                WriteSettings(servicename: null);
            }
            StartWatcher();
            Assert.Contains("Configurações não definidas!", Log());
            // This gives a probe 2.5 s to run, if one had been started, before checking that
            // nothing was logged and that AccessServer stayed Stopped.
            Thread.Sleep(2500);
            Assert.DoesNotContain("Arrancou", Log());
            Assert.DoesNotContain("SQL Server", Log());
            Assert.Equal("Stopped", Status());
        }
    }

    public class ProbeTests : WatcherFixture
    {
        [Fact]
        public void ServerUpStartsDependentServiceAndLogsReconnection()
        {
            WriteSettings();
            StartWatcher();
            WaitFor(() => Status() == "Running", "AccessServer Running");
            WaitFor(() => Count("Ligação ao SQL Server 127.0.0.1," + m_server.Port + " Reestabelecida") == 1, "Reestabelecida");
        }

        [Fact]
        public void OutageWarnsOnceStopsServiceAndRecoveryStartsItAgain()
        {
            WriteSettings();
            StartWatcher();
            WaitFor(() => Status() == "Running", "AccessServer Running");
            // Stop also closes the watcher's open connections, so the next probe fails.
            m_server.Stop();
            WaitFor(() => Status() == "Stopped", "AccessServer Stopped");
            // Further failed probes log nothing more; a restart in between makes each one stop it again.
            SetStatus("Running");
            WaitFor(() => Status() == "Stopped", "AccessServer Stopped again");
            // Two failed-probe stops, but only one warning.
            Assert.Equal(1, Count(Unreachable));
            // Start binds the port the first Start picked again; for example, 40123 stays 40123,
            // so the written settings still reach the server.
            m_server.Start();
            WaitFor(() => Status() == "Running", "AccessServer Running again");
            // Each recovery logs the reconnection once, so two in total.
            WaitFor(() => Count("Reestabelecida") == 2, "second Reestabelecida");
        }

        [Fact]
        public void RefusedLoginWarnsOnceAndStopsService()
        {
            // AccessServer is set to Running first, so the watcher's stop after the refused login
            // shows in the status file.
            WriteSettings(password: "errada");
            SetStatus("Running");
            StartWatcher();
            WaitFor(() => Status() == "Stopped", "AccessServer Stopped");
            SetStatus("Running");
            WaitFor(() => Status() == "Stopped", "AccessServer Stopped again");
            Assert.Equal(1, Count(Unreachable));
            // The server's login error text is expected to appear in the watcher's log.
            Assert.Contains("Login failed for user 'watcher'.", Log());
        }

        [Fact]
        public void FailingQueryStopsServiceAndReturnsConnectionToPool()
        {
            WriteSettings();
            StartWatcher();
            WaitFor(() => Status() == "Running", "AccessServer Running");
            // Pooling is off, so this connection's socket closes when it is disposed and is not
            // counted below.
            using (SqlConnection con = new SqlConnection("Data Source=127.0.0.1," + m_server.Port + ";User ID=watcher;Password=s3cret;Pooling=false"))
            {
                con.Open();
                // Dropping the view in the shared in-memory database makes any later query on
                // sysobjects fail, while logins still succeed.
                new SqlCommand("DROP VIEW sysobjects", con).ExecuteNonQuery();
            }
            WaitFor(() => Status() == "Stopped", "AccessServer Stopped");
            SetStatus("Running");
            WaitFor(() => Status() == "Stopped", "AccessServer Stopped again");
            Assert.Equal(1, Count(Unreachable));
            // Each failed query that kept its connection would leave one more open at the server.
            Assert.Equal(1, IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpConnections()
                .Count(c => c.LocalEndPoint.Port == m_server.Port && c.State == TcpState.Established));
        }

        [Fact]
        public void FailingEventLogDoesNotEndProbing()
        {
            WriteSettings();
            StartWatcher();
            // Replacing the ev folder with a plain file of the same name makes every later
            // event-log write fail, yet AccessServer must still be started.
            Directory.Delete(Path.Combine(m_dir, "ev"), true);
            File.WriteAllText(Path.Combine(m_dir, "ev"), "");
            WaitFor(() => Status() == "Running", "AccessServer Running");
            SetStatus("Stopped");
            WaitFor(() => Status() == "Running", "AccessServer Running again");
        }

        [Fact]
        public void StopEndsProbing()
        {
            WriteSettings();
            StartWatcher();
            WaitFor(() => Count("Reestabelecida") == 1, "Reestabelecida");
            // After End, AccessServer is set to Stopped by hand and must stay that way, proving no
            // probe runs any more.
            m_watcher.End();
            SetStatus("Stopped");
            Thread.Sleep(2500);
            Assert.Equal("Stopped", Status());
        }

        [Fact]
        public void DependentServiceNotInstalledLogsErrorAndProbingGoesOn()
        {
            WriteSettings(servicename: "Inexistente");
            StartWatcher();
            WaitFor(() => Count("Erro ao parar Serviço Inexistente") >= 2, "two errors");
        }
    }

    public class InstallerTests : WatcherFixture
    {
        private static void RunInstallers(bool install)
        {
            // Each child installer is called directly with an empty state dictionary. The service
            // installer writes its file into the scm folder and the event-log installer creates
            // the source in the fixture's event-log folder.
            foreach (Installer installer in new ACServerWatcherInstaller().Installers)
            {
                if (install)
                {
                    installer.Install(new Hashtable());
                }
                else
                {
                    installer.Uninstall(new Hashtable());
                }
            }
        }

        [Fact]
        public void InstallRegistersServiceAndEventSourceAndUninstallRemovesBoth()
        {
            RunInstallers(true);
            // The file is named after the installer's ServiceName, and its first line is Stopped
            // because Install always writes that status.
            string[] lines = File.ReadAllLines(Path.Combine(m_dir, "scm", "ACServerWatcher"));
            Assert.Equal("Stopped", lines[0]);
            Assert.Contains("DisplayName=AcServer Watcher", lines);
            Assert.Contains("StartType=Automatic", lines);
            Assert.True(EventLog.SourceExists("ACServerWatcher"));
            Assert.Equal("Application", EventLog.LogNameFromSourceName("ACServerWatcher", "."));
            RunInstallers(false);
            Assert.False(File.Exists(Path.Combine(m_dir, "scm", "ACServerWatcher")));
            Assert.False(EventLog.SourceExists("ACServerWatcher"));
        }
    }
}
