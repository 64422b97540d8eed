/*
 * Probes a SQL Server on a timer and keeps a named dependent service in step with it. While the
 * server cannot be reached, that service is stopped; once the server answers again, it is started.
 * OnStart loads settings through ReadConfig and quits if the server, login, database or service
 * name is empty; otherwise it starts a 500 ms timer. Each tick runs a probe only when m_intervalo
 * seconds have passed since the last probe ended. The m_onerror flag carries outage state between
 * ticks so that the warning is logged once per outage.
 */
using System;
using System.Data.SqlClient;
using System.ServiceProcess;
using System.Diagnostics;
using System.Collections.Generic;
using System.Text;
using System.Timers;
using System.IO;
using System.Xml;
namespace AcServerWatcher
{
    public class ACServerWatcher : ServiceBase
    {
        /// <summary>
        /// Ticks every 500 ms but is stopped while its handler runs; it stays null when OnStart
        /// quits early, which OnStop checks for.
        /// </summary>
        private System.Timers.Timer m_timcheck;
        private System.DateTime m_lastTimeCheck;
        /// <summary>
        /// Set by the first failed probe of an outage so the warning is written once; cleared only
        /// after the dependent service has been started and reached Running.
        /// </summary>
        private bool m_onerror = false;
        private string m_settingsdir = "";
        /// <summary>Set by OnStop so that a tick still running does not start the timer again.</summary>
        private bool m_stopped = false;

        private string m_sqlserver = "", m_sqllogin = "", m_sqlpwd = "", m_dbname = "master";
        private string m_servicename = "";
        private int m_intervalo = 10;
        private int m_timeout = 10;
        public ACServerWatcher()
        {
            
            InitializeComponent();
        }

        protected override void OnStart(string[] args)
        {
            // ReadConfig swallows its own errors, so a missing or unreadable file leaves the
            // defaults in place and the empty server name then fails the check below.
            ReadConfig();
            bool config = false;
            if (m_sqlserver != "" && m_sqllogin != "" && m_dbname != "" && m_servicename != "")
            {
                config = true;
            }
            if (!config)
            {
                evWriter.WriteEntry("Configurações não definidas!", EventLogEntryType.Warning);
                // Stops the service at once rather than leaving it running with no timer;
                // m_timcheck is never created on this path.
                this.Stop();
                return;
            }
            StringBuilder _startmsg = new StringBuilder();
            _startmsg.AppendLine("ACServer Watcher Arrancou e verificando ligações");
            _startmsg.AppendFormat("SQL Server: {0}\r\n", m_sqlserver);
            _startmsg.AppendFormat("SQL DB: {0}\r\n", m_dbname);
            _startmsg.AppendFormat("Serviço: {0}\r\n", m_servicename);
            evWriter.WriteEntry(_startmsg.ToString(), EventLogEntryType.Information);
            // Seeding with the start time delays the first probe by m_intervalo seconds, about 10
            // s with the default.
            m_lastTimeCheck = DateTime.Now;
            m_timcheck = new System.Timers.Timer();
            m_timcheck.Interval = 500;
            m_timcheck.Elapsed += new System.Timers.ElapsedEventHandler(m_timcheck_Elapsed);
            m_timcheck.Start();
        }

        void m_timcheck_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Stopping the timer keeps ticks from overlapping while Open waits up to m_timeout
            // seconds and a start or stop waits up to 10 s more; the timer is restarted at the end
            // of the handler.
            m_timcheck.Stop();
            try
            {
                // Example with m_intervalo 10: after a probe ends at t = 0 s, ticks before t = 10 s
                // fall through and the first tick at or after 10 s probes again.
                if ((DateTime.Now - m_lastTimeCheck).TotalSeconds >= m_intervalo)
                {
                    SqlConnectionStringBuilder SQLCon = new SqlConnectionStringBuilder();
                    SQLCon.DataSource = m_sqlserver;
                    SQLCon.InitialCatalog = m_dbname;
                    SQLCon.UserID = m_sqllogin;
                    SQLCon.Password = m_sqlpwd;
                    SQLCon.ConnectTimeout = m_timeout;
                    string ConStr = SQLCon.ConnectionString;
                    SqlConnection SQLc = new SqlConnection(ConStr);
                    try
                    {
                        SQLc.Open();
                        SqlCommand cmd1 = new SqlCommand();
                        cmd1.CommandText = "Select Count(*) as Contagem from sysobjects";
                        cmd1.Connection = SQLc;
                        SqlDataReader rd = cmd1.ExecuteReader();
                        if (rd.Read())
                        {
                            int QtdTabelas = int.Parse(rd["contagem"].ToString());
                        
                        }
                        rd.Close();
                        rd.Dispose();
                        cmd1.Dispose();
                        SQLc.Close();
                        try
                        {
                            // ServiceController caches Status from its last query, so Refresh is
                            // needed before each read; without it a stale state would decide whether
                            // to start.
                            srvCont.ServiceName = m_servicename;
                            srvCont.Refresh();
                            if (srvCont.Status != ServiceControllerStatus.Running && srvCont.Status != ServiceControllerStatus.StartPending)
                            {
                                srvCont.Start();
                                // WaitForStatus throws once 10 s pass without Running; the catch below
                                // logs it, and m_onerror stays set because the next line is skipped.
                                srvCont.WaitForStatus(ServiceControllerStatus.Running, new TimeSpan(0, 0, 10));
                                m_onerror = false;
                                evWriter.WriteEntry(string.Format("Ligação ao SQL Server {0} Reestabelecida", m_sqlserver),EventLogEntryType.Information);
                            }
                        }
                        catch(Exception serv_ex)
                        {
                            evWriter.WriteEntry(string.Format("Erro ao parar Serviço {0} \r\nDetalhes: {1}", m_servicename,serv_ex.Message),EventLogEntryType.Error);   
                        }
                    }
                    catch (SqlException sqlex)
                    {
                        // Only the first failure of an outage is logged; later failed probes still run
                        // the stop check below.
                        if (!m_onerror)
                        {
                            evWriter.WriteEntry(string.Format("Não foi possível estabelecer uma conecção ao SQL Server \r\nDetalhes:{1}", m_servicename, sqlex.Message), EventLogEntryType.Warning);
                            m_onerror = true;
                        }
                        try
                        {
                            srvCont.ServiceName = m_servicename;
                            srvCont.Refresh();
                            if (srvCont.Status != ServiceControllerStatus.Stopped && srvCont.Status != ServiceControllerStatus.StopPending)
                            {
                                srvCont.Stop();
                                srvCont.WaitForStatus(ServiceControllerStatus.Stopped, new TimeSpan(0, 0, 10));
                            }
                        }
                        catch (Exception serv_ex)
                        {
                            evWriter.WriteEntry(string.Format("Erro ao parar Serviço {0} \r\n Detalhes: {1}", m_servicename,serv_ex.Message), EventLogEntryType.Error);
                        }
                    }
                    finally
                    {
                        // A query that fails after Open would otherwise keep the connection out of
                        // the pool; closing an unopened or closed connection does nothing.
                        SQLc.Close();
                    }
                    // Taken after the probe and any start or stop wait, so the interval counts from
                    // the end of the last probe; with m_intervalo 10 and a connect that times out
                    // after 10 s, probes begin about 20 s apart.
                    m_lastTimeCheck = DateTime.Now;
                }
            }
            finally
            {
                // Runs even when the probe throws something other than a SqlException, such as
                // an InvalidOperationException from Open or a failed event log write, so probing
                // goes on; once OnStop has run, the timer stays stopped.
                lock (m_timcheck)
                {
                    if (!m_stopped)
                    {
                        m_timcheck.Start();
                    }
                }
            }
        }
        protected override void OnStop()
        {
            if (m_timcheck != null)
            {
                lock (m_timcheck)
                {
                    m_stopped = true;
                    m_timcheck.Stop();
                }
            }
            
        }
        /// <summary>
        /// Finds or creates the settings folder under the common application-data directory, then
        /// streams ACWatcherConfig.xml from it and copies each recognised element's text into the
        /// matching field; a failure leaves the defaults in place.
        /// </summary>
        void ReadConfig()
        {
			DirectoryInfo _ALLUSERS = new System.IO.DirectoryInfo(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData));
			DirectoryInfo ALLINST = null;
			try
			{
				IEnumerable<DirectoryInfo> dirs = _ALLUSERS.GetDirectories();
				DirectoryInfo ELDIR = null;
				foreach (DirectoryInfo d in dirs)
				{
					if (d.Name.ToLower() == "jalridor")
					{
						ELDIR = d;
					}
				}
				if (ELDIR == null)
				{
					ELDIR = _ALLUSERS.CreateSubdirectory("Jalridor");
					m_settingsdir = ELDIR.FullName;
				}
				dirs = ELDIR.GetDirectories();
				foreach (DirectoryInfo d in dirs)
				{
					if (d.Name.ToLower() == "ACServerWatcher")
					{
						ALLINST = d;
					}
				}
				// CreateSubdirectory also returns a folder that already exists without error, so
				// ALLINST points at the settings folder whenever this line is reached.
				if (ALLINST == null)
				{
					ALLINST = ELDIR.CreateSubdirectory("ACServerWatcher");
				}
				m_settingsdir = ALLINST.FullName;
			}
			catch { }
			// If the folder steps threw, ALLINST is still null, so building the path below throws
			// and the outer catch skips reading entirely.
			XmlTextReader _xmlreader = null;
            try
            {
                _xmlreader = new XmlTextReader(string.Format(@"{0}\ACWatcherConfig.xml",ALLINST.FullName));
                string nodename = "",noderead="";
                // These flags record whether an element name and a text value have been seen since
                // the last reset; for example, an element sqlserver holding the text db1 sets
                // nodename on its Element node, then its Text node sets noderead and the checks
                // below assign m_sqlserver.
                bool haselem=false, hasval=false;
                while (_xmlreader.Read())
                {
                    // A per-node try means a bad value, such as a non-number for intervalo or a
                    // non-Base64 password, skips only that setting while reading continues.
                    try
                    {
                        switch (_xmlreader.NodeType)
                        {
                            case XmlNodeType.Element: // The node is an Element.
                                haselem =true;
                                nodename = _xmlreader.Name.ToLower();
                                break;
                            case XmlNodeType.Text:
                                hasval = true;
                                noderead = _xmlreader.Value;
                                break;
                        }
                        if (nodename == "sqlserver")
                        {
                            if (hasval)
                            {
                                m_sqlserver = noderead;
                            }
                        }
                        if (nodename == "login")
                        {
                            if (hasval)
                            {
                                m_sqllogin = noderead;
                            }
                        }
                        if (nodename == "password")
                        {
                            if (hasval)
                            {
                                // The file has to hold the Base64 output of MainMod.EncryptData
                                // under this same passphrase; non-Base64 text throws here and
                                // m_sqlpwd stays empty.
                                m_sqlpwd = MainMod.DecryptData(noderead,"CONFIG_PASSWORD_PLACEHOLDER"); 
                            }
                        }
                        if (nodename == "dbname")
                        {
                            if (hasval)
                            {
                                m_dbname = noderead;
                            }
                        }
                        if (nodename == "servicename")
                        {
                            if (hasval)
                            {
                                m_servicename = noderead;
                            }
                        }
                        if (nodename == "intervalo")
                        {
                            if (hasval)
                            {
                                m_intervalo = int.Parse(noderead);
                            }
                        }

                        if (nodename == "timeout")
                        {
                            if (hasval)
                            {
                                m_timeout = int.Parse(noderead);
                            }
                        }
                    }
                    catch (Exception)
                    {
                    }


                    // Once an element's text has been taken the state is cleared, so the next
                    // element starts fresh; an element with no text just has its name replaced by
                    // the following element's.
                    if (haselem)
                    {
                        if (hasval)
                        {
                            haselem = false;
                            hasval = false;
                            nodename = "";
                            noderead = "";
                        }
                    }
                }
                _xmlreader.Close();
            }
            catch (Exception)
            {
                // A malformed file throws from Read, past the Close above.
                if (_xmlreader != null)
                {
                    _xmlreader.Close();
                }
            }
        }
        /// <summary>
        /// The event source and service name set here must match those registered by
        /// ACServerWatcherInstaller, which uses ACServerWatcher for both.
        /// </summary>
        private void InitializeComponent()
        {
            this.evWriter = new System.Diagnostics.EventLog();
            this.srvCont = new System.ServiceProcess.ServiceController();
            ((System.ComponentModel.ISupportInitialize)(this.evWriter)).BeginInit();
            // 
            // evWriter
            // 
            this.evWriter.Log = "Application";
            this.evWriter.Source = "ACServerWatcher";
            // 
            // ACServerWatcher
            // 
            this.ServiceName = "ACServerWatcher";
            ((System.ComponentModel.ISupportInitialize)(this.evWriter)).EndInit();

        }

        #region Cleaning
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        private System.Diagnostics.EventLog evWriter;
        /// <summary>
        /// Reused across ticks; the handler reassigns ServiceName and refreshes it before every
        /// status check.
        /// </summary>
        private System.ServiceProcess.ServiceController srvCont;
        #endregion
    }
}
