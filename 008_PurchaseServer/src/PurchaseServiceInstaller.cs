/*
 * Lets the .NET installer tools register the service. RunInstaller(true) marks the class for those
 * tools, and the constructor sets the service to run as LocalSystem and to start manually.
 */
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace PurchaseServer
{
    [RunInstaller(true)]
    public class PurchaseServiceInstaller : Installer
    {
        #region Fields

        /// <summary>
        /// Purchase server process installer
        /// </summary>
        private ServiceProcessInstaller processInstaller;

        /// <summary>
        /// Purchase server service installer
        /// </summary>
        private ServiceInstaller serviceInstaller;

        #endregion

        #region Methods

        /// <summary>
        /// Initialize the service installer settings
        /// </summary>
        public PurchaseServiceInstaller()
        {
            processInstaller = new ServiceProcessInstaller();
            serviceInstaller = new ServiceInstaller();

            processInstaller.Account = ServiceAccount.LocalSystem;

            serviceInstaller.StartType = ServiceStartMode.Manual;
            // This name must match the ServiceName set in PurchaseService, or the installed entry
            // will not correspond to the running service.
            serviceInstaller.ServiceName = "PlainSightPurchaseService";

            Installers.Add(serviceInstaller);
            Installers.Add(processInstaller);
        }

        #endregion
    }
}
