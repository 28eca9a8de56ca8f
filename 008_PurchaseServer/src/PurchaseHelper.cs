/*
 * Wraps each read or write of a user's purchase record, currency balance or achievement bitmasks
 * in one MySQL command on a connection the caller supplies. Every method binds the username as the
 * @username parameter. Each returns true only for a found row or exactly one affected row.
 * Exceptions are caught and their text is put in localOutputMessage instead of being thrown. A
 * false result can therefore mean either a missing user or a failure: the readers leave the
 * message null for a missing row and set it on an exception. Purchase and achievement set IDs
 * become column names, so set N maps to column purchaseN or achievementN.
 */
using System;
using System.Text;
using System.Windows.Forms;
using System.Data;
using System.Security.Cryptography;
using MySql.Data.MySqlClient;
using System.Timers;
using Lidgren.Network;

namespace PurchaseServer
{
    public static class PurchaseHelper
    {
        #region Fields
        private static MD5 s_md5 = MD5.Create();

        private static Random random = new Random();
        private static StringBuilder builder = new StringBuilder();
        #endregion

        #region VALIDATION

        /// <summary>
        /// SELECT * is used only to test whether a row exists for the name; none of the row's
        /// values are read.
        /// </summary>
        public static bool CheckUserExists(MySqlConnection sqlConnection, string username, out string localOutputMessage)
        {
            string sqlCommand = @"SELECT * FROM user_purchases WHERE username=@username";
            localOutputMessage = null;

            try
            {
                MySqlCommand mysql1 = new MySqlCommand(sqlCommand);
                mysql1.Connection = sqlConnection;
                mysql1.Parameters.AddWithValue("@username", username);

                // Every path closes the reader before returning, because the connection is shared
                // by all helpers and a reader left open would block the next command on it.
                MySqlDataReader reader = mysql1.ExecuteReader();
                if (!reader.HasRows)
                {
                    reader.Close();
                    return false;
                }
                else
                {
                    reader.Read();
                    reader.Close();
                    return true;
                }
            }
            catch (Exception ed)
            {
                localOutputMessage = "CheckUserExists Ouch: " + ed;
                return false;
            }
        }

        public static bool CreateUser(MySqlConnection sqlConnection, string username, out string localOutputMessage)
        {
            // The three zeros fill the columns after username in table order, so the statement
            // depends on user_purchases having exactly four columns.
            string sqlCommand = @"INSERT INTO user_purchases VALUES (@username,0,0,0)";
            localOutputMessage = null;

            try
            {
                MySqlCommand mysql1 = new MySqlCommand(sqlCommand);
                mysql1.Connection = sqlConnection;
                mysql1.Parameters.AddWithValue("@username", username);

                int result = mysql1.ExecuteNonQuery();

                // Any affected-row count other than exactly one is reported as a failure.
                if (result == 1)
                {
                    localOutputMessage = "Added user " + username;
                    return true;
                }
                else
                {
                    localOutputMessage = "Add user Failed";
                    return false;
                }
            }
            catch (Exception ed)
            {
                localOutputMessage = "Add user Failed: " + ed;
                return false;
            }
        }

        public static bool GetUserAchievements(MySqlConnection sqlConnection, string username, out ulong[] achievements, out string localOutputMessage)
        {
            string sqlCommand = @"SELECT * FROM user_achievements WHERE username=@username";
            localOutputMessage = null;
            MySqlDataReader reader = null;

            try
            {
                MySqlCommand mysql1 = new MySqlCommand(sqlCommand);
                mysql1.Connection = sqlConnection;
                mysql1.Parameters.AddWithValue("@username", username);

                reader = mysql1.ExecuteReader();
                if (!reader.HasRows)
                {
                    achievements = new ulong[] { };
                    reader.Close();
                    return false;
                }
                else
                {
                    reader.Read();
                    // Reads the first FieldCount − 2 columns of the row, in order, as unsigned
                    // 64-bit values. A six-column row, for example, gives four values from columns
                    // 0 to 3. A read that fails partway lands in the catch and returns an empty
                    // array.
                    achievements = new ulong[reader.FieldCount - 2];
                    for (uint i = 0; i < achievements.Length; i++)
                    {
                        achievements[i] = reader.GetUInt64((int)i);
                    }

                    reader.Close();
                    return true;
                }
            }
            catch (Exception ed)
            {
                achievements = new ulong[] { };
                // An exception can leave the reader open, and any later reader on the same
                // connection would fail while it stays open, so it is closed here.
                if (reader != null && !reader.IsClosed)
                    reader.Close();
                localOutputMessage = "GetUserAchievements Ouch: " + ed;
                return false;
            }
        }

        public static bool SetUserAchievements(MySqlConnection sqlConnection, string username, int achievementSetID, ulong achievement, out string localOutputMessage)
        {
            // The set ID and the new mask are written into the statement text; ID 2 with mask 5
            // gives SET achievement2=5. Only the username is a bound parameter.
            string sqlCommand = @"UPDATE user_achievements SET achievement" + achievementSetID + "=" + achievement + @" WHERE username=@username";

            // Unlike the readers, the setters check for a null connection up front and return
            // false with a message.
            if (sqlConnection == null)
            {
                localOutputMessage = "No sql connection";
                return false;
            }

            try
            {
                MySqlCommand mysql1 = new MySqlCommand(sqlCommand);
                mysql1.Connection = sqlConnection;
                mysql1.Parameters.AddWithValue("@username", username);

                int result = mysql1.ExecuteNonQuery();

                if (result == 1)
                {
                    localOutputMessage = "Updated achievement " + achievementSetID + " for user " + username;
                    return true;
                }
                else
                {
                    localOutputMessage = "Set Achievement Failed";
                    return false;
                }
            }
            catch (Exception ed)
            {
                localOutputMessage = "SetUserAchievements Ouch: " + ed;
                return false;
            }
        }

        public static bool GetCurrency(MySqlConnection sqlConnection, string username, out int currency, out string localOutputMessage)
        {
            // A missing user yields currency 0 and false, with the message left null.
            string sqlCommand = @"SELECT currency FROM user_purchases WHERE username=@username";
            localOutputMessage = null;

            try
            {
                MySqlCommand mysql1 = new MySqlCommand(sqlCommand);
                mysql1.Connection = sqlConnection;
                mysql1.Parameters.AddWithValue("@username", username);

                MySqlDataReader reader = mysql1.ExecuteReader();
                if (!reader.HasRows)
                {
                    currency = 0;
                    reader.Close();
                    return false;
                }
                else
                {
                    reader.Read();
                    // The single selected column is read as a 32-bit integer.
                    currency = reader.GetInt32(0);
                    reader.Close();
                    return true;
                }
            }
            catch (Exception ed)
            {
                currency = 0;
                localOutputMessage = "GetCurrency Ouch: " + ed;
                return false;
            }
        }

        public static bool SetCurrency(MySqlConnection sqlConnection, string username, int currency, out string localOutputMessage)
        {
            // The stored balance is replaced, not adjusted. Callers compute the new total
            // themselves; AddCurrency, for example, adds its delta to a value it has just read.
            string sqlCommand = @"UPDATE user_purchases SET currency=" + currency + @" WHERE username=@username";
            
            if (sqlConnection == null)
            {
                localOutputMessage = "No sql connection";
                return false;
            }

            try
            {
                MySqlCommand mysql1 = new MySqlCommand(sqlCommand);
                mysql1.Connection = sqlConnection;
                mysql1.Parameters.AddWithValue("@username", username);

                int result = mysql1.ExecuteNonQuery();

                if (result == 1)
                {
                    localOutputMessage = "Updated currency for user " + username;
                    return true;
                }
                else
                {
                    localOutputMessage = "Set Currency Failed";
                    return false;
                }
            }
            catch (Exception ed)
            {
                localOutputMessage = "SetCurrency Ouch: " + ed;
                return false;
            }
        }

        public static bool GetSingleUserPurchases(MySqlConnection sqlConnection, string username, int purchaseSetID, out ulong purchase, out string localOutputMessage)
        {
            // purchaseSetID selects the column, so 1 reads purchase1. Under AttemptPurchase's
            // mapping, that column holds the items at list indexes 64 to 127.
            string sqlCommand = @"SELECT purchase" + purchaseSetID + @" FROM user_purchases WHERE username=@username";
            localOutputMessage = null;

            try
            {
                MySqlCommand mysql1 = new MySqlCommand(sqlCommand);
                mysql1.Connection = sqlConnection;
                mysql1.Parameters.AddWithValue("@username", username);

                MySqlDataReader reader = mysql1.ExecuteReader();
                if (!reader.HasRows)
                {
                    purchase = 0;
                    reader.Close();
                    return false;
                }
                else
                {
                    reader.Read();
                    // A missing row gives mask 0 and false, which AttemptPurchase treats as a
                    // failure, so the purchase is not recorded.
                    purchase = reader.GetUInt64(0);
                    reader.Close();
                    return true;
                }
            }
            catch (Exception ed)
            {
                purchase = 0;
                localOutputMessage = "GetUserPurchases Ouch: " + ed;
                return false;
            }
        }

        public static bool GetAllUserPurchases(MySqlConnection sqlConnection, string username, out ulong[] purchases, out string localOutputMessage)
        {
            // Only column purchase0 is selected, so the returned array has one element on success
            // and none otherwise.
            string sqlCommand = @"SELECT purchase0 FROM user_purchases WHERE username=@username";
            localOutputMessage = null;

            try
            {
                MySqlCommand mysql1 = new MySqlCommand(sqlCommand);
                mysql1.Connection = sqlConnection;
                mysql1.Parameters.AddWithValue("@username", username);

                MySqlDataReader reader = mysql1.ExecuteReader();
                if (!reader.HasRows)
                {
                    purchases = new ulong[] { };
                    reader.Close();
                    return false;
                }
                else
                {
                    purchases = new ulong[1];
                    reader.Read();
                    purchases[0] = reader.GetUInt64(0);
                    reader.Close();
                    return true;
                }
            }
            catch (Exception ed)
            {
                purchases = new ulong[] { };
                localOutputMessage = "GetUserPurchases Ouch: " + ed;
                return false;
            }
        }

        public static bool SetUserPurchases(MySqlConnection sqlConnection, string username, int purchaseSetID, ulong purchase, out string localOutputMessage)
        {
            // The whole mask of one column is overwritten. The caller must pass the existing bits
            // OR'ed with the new one, as AttemptPurchase does.
            string sqlCommand = @"UPDATE user_purchases SET purchase" + purchaseSetID + "=" + purchase + @" WHERE username=@username";

            if (sqlConnection == null)
            {
                localOutputMessage = "No sql connection";
                return false;
            }

            try
            {
                MySqlCommand mysql1 = new MySqlCommand(sqlCommand);
                mysql1.Connection = sqlConnection;
                mysql1.Parameters.AddWithValue("@username", username);

                int result = mysql1.ExecuteNonQuery();

                if (result == 1)
                {
                    localOutputMessage = "Updated purchase " + purchaseSetID + " for user " + username;
                    return true;
                }
                else
                {
                    localOutputMessage = "Set Purchase Failed";
                    return false;
                }
            }
            catch (Exception ed)
            {
                localOutputMessage = "SetUserPurchases Ouch: " + ed;
                return false;
            }
        }

        #endregion
    }
}
