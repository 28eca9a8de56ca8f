/*
 * Starts the server in the console when the process runs in an interactive session, and as a
 * Windows service otherwise.
 */
using System;
using System.ServiceProcess;
using System.Threading;

namespace PurchaseServer
{
    public static class Program
    {
        #region Main

        /// <summary>
        /// The main application entry point.
        /// </summary>
        /// <param name="args">Program arguments given on startup.</param>
        static void Main(string[] args)
        {
            if (Environment.UserInteractive)
            {
                // Ctrl+C clears KeepGoing and then blocks until Run sets s_shutdownFinished, so
                // the process does not exit before the log and connections are closed.
                Console.CancelKeyPress += delegate
                {
                    PurchaseServer.KeepGoing = false;
                    while (!PurchaseServer.s_shutdownFinished)
                    {
                        Thread.Sleep(1);
                    }
                };
                PurchaseServer.Run();
            }
            else
            {
                ServiceBase.Run(new PurchaseService());
            }
        }
        #endregion
    }
}
