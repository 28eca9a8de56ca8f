/*
 * Holds the catalogue of purchasable items as two parallel lists, where the name and cost at the
 * same index belong together. Load fills them from lines such as "hat 50". It skips blank lines,
 * lines starting with //, and lines with fewer than two space-separated tokens. A cost that is not
 * an integer throws out of Load, and a missing file is reported and yields null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using System.Security.Cryptography;
using System.Timers;
using Lidgren.Network;

namespace PurchaseServer
{
    public class PurchaseList
    {
        #region Fields
        private List<string> m_purchaseables;
        private List<int> m_costs;
        #endregion

        #region Properties
        public List<string> Purchaseables
        {
            get
            {
                return m_purchaseables;
            }
        }

        public List<int> Costs
        {
            get
            {
                return m_costs;
            }
        }
        #endregion

        #region Constructor
        private PurchaseList()
        {
            m_purchaseables = new List<string>();
            m_costs = new List<int>();
        }
        #endregion

        #region Methods
        public static PurchaseList Load(string filename)
        {
            if (string.IsNullOrEmpty(filename) || !File.Exists(filename))
            {
                if (System.Environment.UserInteractive)
                {
                    MessageBox.Show("Failed to find PurchaseList file: " + filename);
                }
                else
                {
                    File.AppendAllText(@"C:\PurchaseServerServiceErrors.txt", "Failed to find PurchaseList file: " + filename);
                }
                return null;
            }
            PurchaseList list = new PurchaseList();
            string[] lines = File.ReadAllLines(filename);
            foreach (string s in lines)
            {
                if (!string.IsNullOrEmpty(s) && !s.StartsWith(@"//"))
                {
                    string[] parts = s.Split(' ');
                    if (parts.Length >= 2)
                    {
                        // Position in these lists matters. PurchaseServer turns an item's index
                        // into its bit in the user's purchase masks, so reordering or inserting
                        // lines changes which stored bit stands for which item.
                        list.m_purchaseables.Add(parts[0]);
                        list.m_costs.Add(int.Parse(parts[1]));
                    }
                }
            }
            return list;
        }
        #endregion
    }
}
