/*
 * Registers the watcher at install time as an automatically started service running under
 * LocalSystem, plus an Application event-log source with the same name the service writes under.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace AcServerWatcher
{
    /// <summary>
    /// RunInstaller(true) lets install tools such as InstallUtil find this class and run the three
    /// installers added to Installers.
    /// </summary>
    [RunInstaller(true)]
    public class ACServerWatcherInstaller : Installer
    {

        #region codigo nao mexer
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.serviceInstaller1 = new System.ServiceProcess.ServiceInstaller();
            this.eventLogInstaller1 = new System.Diagnostics.EventLogInstaller();
            this.serviceProcessInstaller1 = new System.ServiceProcess.ServiceProcessInstaller();
            // 
            // serviceInstaller1
            // 
            this.serviceInstaller1.Description = "Verifica o funcionamento do SQL Server e para / Arranca o Access Server conforme a" +
                "s condições";
            this.serviceInstaller1.DisplayName = "AcServer Watcher";
            this.serviceInstaller1.ServiceName = "ACServerWatcher";
            this.serviceInstaller1.StartType = System.ServiceProcess.ServiceStartMode.Automatic;
            // 
            // eventLogInstaller1
            // 
            this.eventLogInstaller1.CategoryCount = 0;
            this.eventLogInstaller1.CategoryResourceFile = null;
            this.eventLogInstaller1.Log = "Application";
            this.eventLogInstaller1.MessageResourceFile = null;
            this.eventLogInstaller1.ParameterResourceFile = null;
            this.eventLogInstaller1.Source = "ACServerWatcher";
            // 
            // serviceProcessInstaller1
            // 
            this.serviceProcessInstaller1.Account = System.ServiceProcess.ServiceAccount.LocalSystem;
            this.serviceProcessInstaller1.Password = null;
            this.serviceProcessInstaller1.Username = null;
            // 
            // ACServerWatcherInstaller
            // 
            this.Installers.AddRange(new System.Configuration.Install.Installer[] {
            this.serviceInstaller1,
            this.eventLogInstaller1,
            this.serviceProcessInstaller1});

        }
        #endregion
        public ACServerWatcherInstaller()
        {
            InitializeComponent();
        }

        private System.Diagnostics.EventLogInstaller eventLogInstaller1;
        private System.ServiceProcess.ServiceInstaller serviceInstaller1;
        private System.ServiceProcess.ServiceProcessInstaller serviceProcessInstaller1;
    }
}
