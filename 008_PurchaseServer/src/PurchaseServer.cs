/*
 * Runs the purchase service as a single-threaded loop around a Lidgren NetServer that answers only
 * out-of-band messages and refuses regular connection attempts. Run reads the configuration and
 * item list from beside the executable, opens a log file and a MySQL connection, and then loops
 * until KeepGoing is cleared. Each pass keeps the database connection alive and drains incoming
 * messages. HandleData reads a message-type byte and a username, calls PurchaseHelper or the local
 * AddCurrency and AttemptPurchase, and sends a reply to the sender's endpoint. All state lives in
 * static fields shared by these methods, and s_shutdownFinished is set last so a waiting caller
 * knows cleanup is complete.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Windows.Forms;
using System.Threading;
using Lidgren.Network;
using MySql.Data.MySqlClient;
using System.Data;
using System.Reflection;
using Microsoft.Win32;

namespace PurchaseServer
{
    public static class PurchaseServer
    {
        #region AUXILIARY FIELDS
        private const double c_sqlPingFrequency = 5;   //ping the sql connection every 5 seconds
        /// <summary>
        /// Checked on every pass of the loop. Another thread, such as the console handler or the
        /// service stop, sets it false to end Run.
        /// </summary>
        public static bool KeepGoing;
        private static PurchaseList m_purchaseList;
        /// <summary>
        /// Usernames reported by the master server. Names are added without a duplicate check, so
        /// entries can repeat.
        /// </summary>
        private static List<string> m_authorisedUsers;
        public static bool s_shutdownFinished = false;
        #endregion

        #region Fields

        private static StreamWriter s_logWriter;
        private static NetServer s_server;
        private static PSConfiguration s_msConfig;
        private static MySqlConnection s_sqlConnection;
        /// <summary>
        /// Starts at 0, so the first ping happens on the first pass where NetTime.Now exceeds 5.
        /// </summary>
        private static double s_lastSqlPing;

        private static string m_exeDir;
        /// <summary>
        /// While this is true, the request guards in HandleData (!g_forceAuth &amp;&amp; ...) never
        /// skip a request. The master-server cases then add only names already in
        /// m_authorisedUsers.
        /// </summary>
        private static bool g_forceAuth = true;

        #endregion

        #region Methods

        /// <summary>
        /// Run Loop of the purchase server
        /// </summary>

        public static void Run()
        {
            try
            {
                m_authorisedUsers = new List<string>();
                KeepGoing = true;

                DateTime time = DateTime.Now;
                // The parts are not zero-padded, so a time of 9:05:03 ends the tag in -9-5-3, and
                // the log names do not sort by time.
                string filetag = time.Year + "-" + time.Month + "-" + time.Day + "-" + time.Hour + "-" + time.Minute + "-" + time.Second;

                m_exeDir = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
                // FileShare.Read lets the log be read while the server holds it open for writing.
                FileStream fs = new FileStream(m_exeDir + "\\AccountServer-" + filetag + ".log", FileMode.Create, FileAccess.Write, FileShare.Read);
                s_logWriter = new StreamWriter(fs);
                // Read returns null if the file is missing, and the next line then throws into the
                // catch below.
                s_msConfig = PSConfiguration.Read(m_exeDir + "\\psconfig.txt");
                s_sqlConnection = new MySqlConnection("Database=" + s_msConfig.DbName + ";Data Source=" + s_msConfig.DbHost + ";User Id=" + s_msConfig.DbUser + ";Password=" + s_msConfig.DbPasswd);
                s_sqlConnection.Open();
                Output("Connected to " + s_msConfig.DbHost);
                m_purchaseList = PurchaseList.Load(m_exeDir + "\\pspurchaselist.txt");
                NetConfiguration config = new NetConfiguration("Plain Sight Game");
                config.MaxConnections = 1;
                config.Port = s_msConfig.Port;
                config.TimeoutDelay = 3;
                config.DisconnectLingerMaxDelay = 1;
                // With discovery answers off, clients must already know the configured port.
                config.AnswerDiscoveryRequests = false;
                config.MaxAckWithholdTime = 0;
                s_server = new NetServer(config);

                // ReadMessage returns only the enabled message types. ConnectionApproval is
                // enabled so that connection attempts reach the loop and can be disapproved;
                // BadMessageReceived is suppressed.
                s_server.SetMessageTypeEnabled(NetMessageType.OutOfBandData, true);
                s_server.SetMessageTypeEnabled(NetMessageType.DebugMessage, true);
                s_server.SetMessageTypeEnabled(NetMessageType.StatusChanged, true);
                s_server.SetMessageTypeEnabled(NetMessageType.BadMessageReceived, false);
                s_server.SetMessageTypeEnabled(NetMessageType.ConnectionApproval, true);

                Output("Starting purchase server " + DateTime.Now);
                s_server.Start();
            }
            catch (Exception ee)
            {
                // A setup failure is only logged, and the loop below still runs.
                Output(ee.ToString());
                Output("Failed sql Service");
            }

            //Server loop
            NetBuffer readBuffer = new NetBuffer();
            while (KeepGoing)
            {
                try
                {
                    // MySqlConnection.Open works only from the Closed state, so a Broken
                    // connection is closed first and then reopened in the same pass.
                    if (s_sqlConnection.State == ConnectionState.Broken)
                    {
                        s_sqlConnection.Close();
                    }
                    if (s_sqlConnection.State == ConnectionState.Closed)
                    {
                        s_sqlConnection.Open();
                    }
                    double now = NetTime.Now;
                    double timeSinceLastSqlPing = now - s_lastSqlPing;
                    // Passes run about every millisecond but skip the ping until more than 5
                    // seconds have passed. After a ping at 100.0, the next one comes on the first
                    // pass after 105.0.
                    if (timeSinceLastSqlPing > c_sqlPingFrequency)
                    {
                        s_sqlConnection.Ping();
                        s_lastSqlPing = now;
                    }
                }
                catch (System.Exception ee)
                {
                    Output("Sql ping exception: " + ee);
                }

                NetMessageType type;
                NetConnection senderConnection;
                IPEndPoint senderEndpoint;
                // Every queued message is handled before the thread sleeps, so a burst is drained
                // in a single pass.
                while (s_server.ReadMessage(readBuffer, out type, out senderConnection, out senderEndpoint))
                {
                    switch (type)
                    {
                        case NetMessageType.OutOfBandData:
                            HandleData(readBuffer, senderEndpoint);
                            break;
                        case NetMessageType.ConnectionApproval:
                            {
                                Output("Regular connection from " + senderEndpoint + " detected! Rejecting!");
                                if (senderConnection != null)
                                {
                                    // Every connection attempt is refused; the service
                                    // communicates only through out-of-band packets.
                                    senderConnection.Disapprove("Go away");
                                }
                            }
                            break;
                        default:
                            try
                            {
                                // Debug and status messages carry text. If a payload cannot be
                                // read as a string, the exception is logged with the message type
                                // instead.
                                Output(readBuffer.ReadString());
                            }
                            catch (Exception ed)
                            {
                                Output(type + ": " + ed);
                            }
                            break;
                    }
                }

                Thread.Sleep(1);
            }

            // The server is shut down and the database and log are closed before
            // s_shutdownFinished is set, because the console Ctrl+C handler waits on that flag.
            if (s_server != null)
            {
                s_server.Shutdown("Exiting");
            }

            s_sqlConnection.Close();
            Output("Closing log");
            s_logWriter.Close();
            s_shutdownFinished = true;
        }

        private static void HandleData(NetBuffer readBuffer, IPEndPoint endPoint)
        {
            // The first byte selects the handler, and each handler then reads its fields in the
            // order the sender wrote them.
            PSMessageType messageType = (PSMessageType)readBuffer.ReadByte();
            string username;
            bool result = false;
            string localOutputMessage;
            switch (messageType)
            {
                case PSMessageType.UserExistsRequest:
                    {
                        username = readBuffer.ReadString();
                        // A break here leaves the switch without sending anything, while handled
                        // requests end with return.
                        if (!g_forceAuth && !m_authorisedUsers.Contains(username))
                        {
                            break;
                        }

                        result = PurchaseHelper.CheckUserExists(s_sqlConnection, username, out localOutputMessage);

                        NetBuffer loginBuffer = s_server.CreateBuffer();
                        loginBuffer.Write((byte)PSMessageType.UserExistsAcknowledgement);
                        // The reply is the acknowledgement byte followed by the bool, which is
                        // false both for an unknown user and for a database error.
                        loginBuffer.Write(result);

                        s_server.SendOutOfBandMessage(loginBuffer, endPoint);
                    }
                    return;
                case PSMessageType.CreateUserRequest:
                    {
                        username = readBuffer.ReadString();
                        if (!g_forceAuth && !m_authorisedUsers.Contains(username))
                        {
                            break;
                        }

                        result = PurchaseHelper.CreateUser(s_sqlConnection, username, out localOutputMessage);

                        // No reply is sent when the insert fails, so a client only ever receives a
                        // positive acknowledgement.
                        if (result)
                        {
                            NetBuffer createBuffer = s_server.CreateBuffer();
                            createBuffer.Write((byte)PSMessageType.UserCreatedAcknowledgement);
                            createBuffer.Write(result);

                            s_server.SendOutOfBandMessage(createBuffer, endPoint);
                        }
                    }
                    return;
                case PSMessageType.AchievementStatusRequest:
                    {
                        username = readBuffer.ReadString();
                        if (!g_forceAuth && !m_authorisedUsers.Contains(username))
                        {
                            break;
                        }

                        ulong[] achievements = new ulong[] { };

                        result = PurchaseHelper.GetUserAchievements(s_sqlConnection, username, out achievements, out localOutputMessage);

                        NetBuffer achievementBuffer = s_server.CreateBuffer();
                        // This reply starts with the bool. Only when it is true does it continue
                        // with the type byte, an int count and that many 64-bit masks.
                        achievementBuffer.Write(result);

                        if (result)
                        {
                            achievementBuffer.Write((byte)PSMessageType.AchievementStatusRequest);
                            achievementBuffer.Write(achievements.Length);
                            for (int i = 0; i < achievements.Length; i++)
                            {
                                achievementBuffer.Write(achievements[i]);
                            }
                        }
                        s_server.SendOutOfBandMessage(achievementBuffer, endPoint);
                    }
                    return;
                case PSMessageType.AchievementUpdate:
                    {
                        username = readBuffer.ReadString();
                        if (!g_forceAuth && !m_authorisedUsers.Contains(username))
                        {
                            break;
                        }

                        int achievementSetID = readBuffer.ReadInt32();
                        ulong achievement = readBuffer.ReadUInt64();

                        // Achievement updates get no reply, and their result is discarded.
                        PurchaseHelper.SetUserAchievements(s_sqlConnection, username, achievementSetID, achievement, out localOutputMessage);
                    }
                    return;
                case PSMessageType.CurrencyStatusRequest:
                    {
                        username = readBuffer.ReadString();
                        if (!g_forceAuth && !m_authorisedUsers.Contains(username))
                        {
                            break;
                        }

                        int currency = 0;

                        // A missing user or a failed query leaves currency at 0, which is sent the
                        // same way as a real balance.
                        PurchaseHelper.GetCurrency(s_sqlConnection, username, out currency, out localOutputMessage);

                        NetBuffer temp = s_server.CreateBuffer();
                        temp.Write((byte)PSMessageType.CurrencyStatusRequest);
                        temp.Write(currency);
                        s_server.SendOutOfBandMessage(temp, endPoint);
                    }
                    return;
                case PSMessageType.CurrencyUpdate:
                    {
                        username = readBuffer.ReadString();
                        if (!g_forceAuth && !m_authorisedUsers.Contains(username))
                        {
                            break;
                        }

                        // The delta may be negative; AddCurrency checks only that it does not
                        // exceed MaxCurrencyChange.
                        int currencyToAdd = readBuffer.ReadInt32();

                        result = AddCurrency(currencyToAdd, username, out localOutputMessage);

                        NetBuffer buffer = s_server.CreateBuffer();
                        buffer.Write((byte)PSMessageType.CurrencyAcknowledgement);
                        buffer.Write(result);

                        s_server.SendOutOfBandMessage(buffer, endPoint);
                    }
                    return;
                case PSMessageType.PurchaseRequest:
                    {
                        username = readBuffer.ReadString();
                        if (!g_forceAuth && !m_authorisedUsers.Contains(username))
                        {
                            break;
                        }

                        string purchase = readBuffer.ReadString();

                        NetBuffer buffer = s_server.CreateBuffer();

                        // An unknown name gives PurchaseUnknown. A success, including an item
                        // already owned, gives the acknowledgement byte and true. Too little
                        // currency gives InsufficientCurrency. Any other failure sends the buffer
                        // with nothing written.
                        if (m_purchaseList.Purchaseables.Contains(purchase))
                        {
                            result = AttemptPurchase(username, purchase, out localOutputMessage);

                            if (result)
                            {
                                buffer.Write((byte)PSMessageType.PurchaseAcknowledgement);
                                buffer.Write(result);
                            }
                            else if (localOutputMessage == "Not enough currency!")
                            {
                                // This outcome is recognised by matching AttemptPurchase's exact
                                // message text, so the two strings must stay identical.
                                buffer.Write((byte)PSMessageType.InsufficientCurrency);
                            }
                        }
                        else
                        {
                            buffer.Write((byte)PSMessageType.PurchaseUnknown);
                        }
                        s_server.SendOutOfBandMessage(buffer, endPoint);
                    }
                    return;
                case PSMessageType.PurchaseStatusRequest:
                    {
                        username = readBuffer.ReadString();
                        if (!g_forceAuth && !m_authorisedUsers.Contains(username))
                        {
                            break;
                        }


                        ulong[] purchases = new ulong[1];
                        // On failure the helper returns an empty array, so the reply carries a
                        // count of 0 and no masks.
                        PurchaseHelper.GetAllUserPurchases(s_sqlConnection, username, out purchases, out localOutputMessage);

                        NetBuffer temp = s_server.CreateBuffer();
                        temp.Write((byte)PSMessageType.PurchaseStatusRequest);
                        temp.Write(purchases.Length);
                        for (int i = 0; i < purchases.Length; i++)
                        {
                            temp.Write(purchases[i]);
                        }
                        s_server.SendOutOfBandMessage(temp, endPoint);
                    }
                    return;
                case PSMessageType.MasterServerList:
                    // The payload holds two count-prefixed username lists, read one after the
                    // other and filtered by the same rule.
                    int count = readBuffer.ReadInt32();
                    for (int i = 0; i < count; i++)
                    {
                        username = readBuffer.ReadString();
                        if (!g_forceAuth || m_authorisedUsers.Contains(username))
                        {
                            m_authorisedUsers.Add(username);
                        }
                    }
                    count = readBuffer.ReadInt32();
                    for (int i = 0; i < count; i++)
                    {
                        username = readBuffer.ReadString();
                        if (!g_forceAuth || m_authorisedUsers.Contains(username))
                        {
                            m_authorisedUsers.Add(username);
                        }
                    }
                    return;
                case PSMessageType.MasterServerPlayerLogin:
                    username = readBuffer.ReadString();
                    // With g_forceAuth true, a login adds the name again only if it is already
                    // present, so the list can hold duplicates.
                    if (g_forceAuth && !m_authorisedUsers.Contains(username))
                    {
                        break;
                    }

                    m_authorisedUsers.Add(username);
                    return;
                case PSMessageType.MasterServerPlayerLogout:
                    username = readBuffer.ReadString();

                    // List.Remove drops only the first occurrence, so a name added twice stays in
                    // the list after one logout.
                    m_authorisedUsers.Remove(username);
                    return;

            }

        }

        private static bool AddCurrency(int currencyToAdd, string username, out string localOutputMessage)
        {
            // Only the upper bound is checked. With MaxCurrencyChange at 100, a delta of 150 is
            // rejected, 40 on a balance of 60 stores 100, and -30 on 60 stores 30.
            if (currencyToAdd <= s_msConfig.MaxCurrencyChange)
            {
                int currentCurrency = 0;

                // If the balance cannot be read, nothing is written and false is returned with the
                // helper's message.
                if (PurchaseHelper.GetCurrency(s_sqlConnection, username, out currentCurrency, out localOutputMessage))
                {
                    currencyToAdd += currentCurrency;
                    return PurchaseHelper.SetCurrency(s_sqlConnection, username, currencyToAdd, out localOutputMessage);
                }
            }
            else
            {
                localOutputMessage = "Currency change too great";
            }
            return false;

        }

        private static bool AttemptPurchase(string username, string purchaseName, out string localOutputMessage)
        {
            int currentCurrency = 0;
            // The result is not checked. A failed read leaves currentCurrency at 0, so any item
            // with a positive cost ends with "Not enough currency!".
            PurchaseHelper.GetCurrency(s_sqlConnection, username, out currentCurrency, out localOutputMessage);

            // HandleData has already confirmed the name is in the list, so index is not -1 here.
            int index = m_purchaseList.Purchaseables.IndexOf(purchaseName);
            if (currentCurrency >= m_purchaseList.Costs[index])
            {
                int purchaseID = 0;
                ulong bit = (ulong)index;
                // The index is split into a 64-bit column number and a bit within that column.
                // Index 70, for example, gives purchaseID 1 and bit 6, which is mask 64 in column
                // purchase1.
                while (bit >= 64)
                {
                    bit -= 64;
                    purchaseID++;
                }
                bit = 1ul << ((int)bit);
                ulong purchases = 0;

                if (PurchaseHelper.GetSingleUserPurchases(s_sqlConnection, username, purchaseID, out purchases, out localOutputMessage))
                {
                    // An item already owned returns true without charging again.
                    if ((purchases & bit) != 0)
                    {
                        localOutputMessage = "Already bought!";
                        return true;
                    }
                    else
                    {
                        // The mask is written before the currency is deducted, and the method
                        // returns true once the mask write has succeeded.
                        if (PurchaseHelper.SetUserPurchases(s_sqlConnection, username, purchaseID, (purchases | bit), out localOutputMessage))
                        {
                            PurchaseHelper.SetCurrency(s_sqlConnection, username, currentCurrency - m_purchaseList.Costs[index], out localOutputMessage);
                            return true;
                        }
                    }
                }
            }
            else
            {
                localOutputMessage = "Not enough currency!";
            }
            return false;
        }

        private static void Output(string str)
        {
            // Each line goes to the console and, with a timestamp, to the log. The log is flushed
            // at once so the file stays current if the process stops.
            Console.WriteLine(str);
            s_logWriter.WriteLine(DateTime.Now.ToString() + " " + str);
            s_logWriter.Flush();
        }

        private static void Console_CancelKeyPress(object sender, ConsoleCancelEventArgs e)
        {
            KeepGoing = false;
        }
        #endregion
    }
}
