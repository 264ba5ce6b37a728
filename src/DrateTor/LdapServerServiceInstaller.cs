/*
 * Registers the LDAP server service with Windows at install time: a process installer sets the
 * account it runs under, and a service installer sets its name, description and automatic start.
 * RunInstaller(true) lets installation tools such as InstallUtil find and run this class.
 */
using System.Configuration.Install;
using System.ServiceProcess;

namespace DrateTor
{
    [System.ComponentModel.RunInstaller(true)]
    public class LdapServerServiceInstaller : Installer
    {
        private System.ComponentModel.IContainer components;

        public LdapServerServiceInstaller()
        {
            InitializeComponent();

            //service process installer
            ServiceProcessInstaller processInstaller = new ServiceProcessInstaller();
            ServiceInstaller serviceInstaller = new ServiceInstaller();

            // Service will run under system account
            processInstaller.Account = ServiceAccount.LocalSystem;

            // Service will have Start Type of Automatic
            serviceInstaller.StartType = ServiceStartMode.Automatic;

            // ServiceName

            serviceInstaller.ServiceName = "PelreZa Ldap Gateway Service";
            serviceInstaller.Description = "PelreZa Ldap Gateway Service";
            serviceInstaller.DisplayName = "PelreZa Ldap Gateway Service";
            // Both installers go into Installers, so installing or uninstalling through this class
            // runs each of them.
            Installers.Add(serviceInstaller);
            Installers.Add(processInstaller);
        }

        /// <summary>
        /// Disposes the container made in InitializeComponent before the base installer is
        /// disposed.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
        }
    }
}
