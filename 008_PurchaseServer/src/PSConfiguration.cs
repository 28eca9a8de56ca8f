/*
 * Loads server settings from a plain-text file of space-separated lines. The first token of each
 * line names a setting; an optional trailing colon is dropped and case is ignored. The following
 * tokens give the setting's value. Read returns null when the file is missing, after showing a
 * message box in an interactive session or appending to an error file when running as a service.
 * Unknown keys are ignored, and any key the file leaves out keeps the default set on its field.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Windows.Forms;
using System.Security.Cryptography;
using System.Timers;
using System.IO;
using Lidgren.Network;

namespace PurchaseServer
{
    public sealed class PSConfiguration
    {
        #region Fields
        public string AppIdentifier;
        public string DbHost;
        public string DbName;
        public string DbUser;
        public string DbPasswd;

        /// <summary>
        /// Stays at -1 when the file has no port line.
        /// </summary>
        public int Port = -1;
        public bool LogToFile;
        public IPEndPoint MasterServer;

        public int MaxCurrencyChange = 100;
        public float UserTimeOut = 90f;
        #endregion

        #region Constructor
        private PSConfiguration()
        { }
        #endregion

        #region Methods
        public static PSConfiguration Read(string filename)
        {
            if (string.IsNullOrEmpty(filename) || !File.Exists(filename))
            {
                if (System.Environment.UserInteractive)
                {
                    MessageBox.Show("Failed to find PSMSConfiguration file: " + filename);
                }
                else
                {
                    File.AppendAllText(@"C:\PurchaseServiceErrors.txt", "Failed to find PSMSConfiguration file: " + filename);
                }
                return null;
            }
            PSConfiguration sc = new PSConfiguration();
            List<IPEndPoint> endpoints = new List<IPEndPoint>();
            string[] lines = File.ReadAllLines(filename);
            foreach (string s in lines)
            {
                // Blank lines and lines starting with // are skipped. A line with a key but no
                // value token throws IndexOutOfRangeException out of Read, because nothing here
                // catches it.
                if (!string.IsNullOrEmpty(s) && !s.StartsWith(@"//"))
                {
                    // Splitting on single spaces means two spaces in a row leave an empty token.
                    // For example, "port  5000" gives an empty split[1], and int.Parse throws.
                    string[] split = s.Split(' ');
                    if (split[0].EndsWith(":"))
                        split[0] = split[0].Substring(0, split[0].Length - 1);
                    switch (split[0].ToLowerInvariant())
                    {
                        case "appidentifier":
                            sc.AppIdentifier = split[1];
                            break;
                        case "port":
                            sc.Port = int.Parse(split[1]);
                            break;
                        case "masterserver":
                            // Expects the host and the port as two separate tokens, e.g.
                            // "masterserver: somehost 14000". The host goes through Lidgren's
                            // NetUtility.Resolve before the endpoint is built.
                            sc.MasterServer = new IPEndPoint(NetUtility.Resolve(split[1]), int.Parse(split[2]));
                            break;
                        case "dbhost":
                            sc.DbHost = split[1];
                            break;
                        case "dbname":
                            sc.DbName = split[1];
                            break;
                        case "dbuser":
                            sc.DbUser = split[1];
                            break;
                        case "dbpasswd":
                            sc.DbPasswd = split[1];
                            break;
                        case "timeout":
                            // The value is parsed as a whole number before being stored in the
                            // float field, so a value such as 90.5 throws FormatException.
                            sc.UserTimeOut = int.Parse(split[1]);
                            break;
                        case "maxcurrencychange":
                            sc.MaxCurrencyChange = int.Parse(split[1]);
                            break;
                        case "logtofile":
                            sc.LogToFile = bool.Parse(split[1]);
                            break;
                    }
                }
            }
            return sc;
        }

        #endregion
    }
}
