/*
 * Lets install tools register the service. The RunInstaller attribute marks this installer, which
 * adds a process installer for the service account and a service installer that sets the service
 * name.
 */
using System.Collections.Generic;

using System.Configuration.Install;
using System.ServiceProcess;
using System.ComponentModel;

namespace FensaRel.SportsRadarDCS
{
    [RunInstallerAttribute(true)]
    public class ProjectInstaller : Installer
    {
        private IContainer components = null;
        private ServiceProcessInstaller serviceProcessInstaller1;
        private ServiceInstaller serviceInstaller1;

        protected override void Dispose(bool disposing)
        {
            if(disposing && components != null)
            {
                components.Dispose();
            }
                               
            base.Dispose(disposing);   
        }

        private void InitializeComponent()
        {
            // Instantiate installers for process and services.  
            this.components = new System.ComponentModel.Container();

            this.serviceProcessInstaller1 = new System.ServiceProcess.ServiceProcessInstaller();
            this.serviceInstaller1 = new System.ServiceProcess.ServiceInstaller();
            this.serviceProcessInstaller1.Password = null;
            this.serviceProcessInstaller1.Username = null;
            this.serviceInstaller1.ServiceName = "SR3600 Data Collection Service";

            // Add installers to collection. Order is not important. 
            this.Installers.AddRange(new System.Configuration.Install.Installer[] {
            this.serviceProcessInstaller1,
            this.serviceInstaller1});

        }
        public ProjectInstaller()
        {
            // Required for Windows.Forms Class Composition Designer support          
            InitializeComponent();
        }
    }
}
