using System.Configuration.Install;
using System.ServiceProcess;
using System.Threading;

namespace PurchaseServer
{
    /// <summary>
    /// Service wrapper that runs PurchaseServer.Run on its own thread.
    /// </summary>
    public class PurchaseService : ServiceBase
    {
        #region Fields

        /// <summary>
        /// The main server thread
        /// </summary>
        private static Thread m_mainThread;

        #endregion

        #region Methods

        /// <summary>
        /// Construct the Plain Sight purchaseServer service
        /// </summary>
        public PurchaseService()
        {
            ServiceName = "PlainSightPurchaseService";
            CanStop = true;
            CanPauseAndContinue = false;
            AutoLog = true;
        }

        /// <summary>
        /// Start the service
        /// </summary>
        /// <param name="args">The service arguments.</param>
        protected override void OnStart(string[] args)
        {
            base.OnStart(args);

            PurchaseServer.KeepGoing = true;
            m_mainThread = new Thread(PurchaseServer.Run);
            m_mainThread.Start();
        }

        /// <summary>
        /// Stop the service
        /// </summary>
        protected override void OnStop()
        {
            // Only clears the flag and returns. It does not wait for Run to close the server,
            // database and log.
            PurchaseServer.KeepGoing = false;
            base.OnStop();
        }

        /// <summary>
        /// Shut down the service
        /// </summary>
        protected override void OnShutdown()
        {
            // Same as OnStop, for system shutdown.
            PurchaseServer.KeepGoing = false;
            base.OnShutdown();
        }
        #endregion
    }
}
