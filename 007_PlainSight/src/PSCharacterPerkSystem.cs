/*
 * Tracks a character's perk points and a fixed tree of named perks, each with a cost and a
 * comma-separated list of prerequisite perks. Points come in through AddPoints. BuyPerk checks
 * cost, ownership and prerequisites through CanBuyPerk and HasLinkedPerk, spends the points and
 * reports the purchase to NetManager, while GivePerk and TakePerk set ownership with no cost or
 * check. Every lookup goes through FindPerk, which returns a shared placeholder for unknown names.
 * DeactivatePerks hides every perk from HasPerk without changing ownership.
 */
using System;
using System.Collections.Generic;

namespace PlainSight
{
    public class PSCharacterPerkSystem
    {
        #region Fields

        /// <summary>
        /// Costs per tier: a full three-step chain costs 5 + 10 + 20 = 35, and a mega perk needs
        /// three chains plus 30, which is 135 points in all.
        /// </summary>
        protected int m_lightInc = 5;
        protected int m_medInc = 10;
        protected int m_heavyInc = 20;
        protected int m_megaInc = 30;

        protected int m_pointsCollected;
        protected bool m_deactivatePerks;

        protected List<Perk> m_perkTree;
        /// <summary>
        /// Placeholder returned for unknown names; its cost of -1 makes it unbuyable, and GivePerk
        /// and TakePerk skip it by its name.
        /// </summary>
        private Perk m_dudPerk;

        #endregion

        #region Properties

        public bool DeactivatePerks
        {
            get { return m_deactivatePerks; }
            set { m_deactivatePerks = value; }
        }

        #endregion

        #region Constructor

        public PSCharacterPerkSystem()
        {
            m_perkTree = new List<Perk>();
            m_dudPerk = new Perk("NoFound", "NoFound", -1);
            m_pointsCollected = 0;
            m_deactivatePerks = false;

            // Called from the constructor, so an override in a derived class runs before that
            // class's constructor body.
            SetupTechTree();
        }

        #endregion

        #region Techtree

        public virtual void SetupTechTree()
        {
            //name  connector cost 
            AddPerk("Run1", "NA", m_lightInc);
            // Each later tier lists the tier before it as its prerequisite, while "NA" on a first
            // tier marks no prerequisite.
            AddPerk("Run2", "Run1", m_medInc);
            AddPerk("Run3", "Run2", m_heavyInc);

            AddPerk("Jump1", "NA", m_lightInc);
            AddPerk("Jump2", "Jump1", m_medInc);
            AddPerk("Jump3", "Jump2", m_heavyInc);

            AddPerk("Recovery1", "NA", m_lightInc);
            AddPerk("Recovery2", "Recovery1", m_medInc);
            AddPerk("Recovery3", "Recovery2", m_heavyInc);

            AddPerk("Shield1", "NA", m_lightInc);
            AddPerk("Shield2", "Shield1", m_medInc);
            AddPerk("Shield3", "Shield2", m_heavyInc);

            AddPerk("ShieldRecharge1", "NA", m_lightInc);
            AddPerk("ShieldRecharge2", "ShieldRecharge1", m_medInc);
            AddPerk("ShieldRecharge3", "ShieldRecharge2", m_heavyInc);

            AddPerk("Warning1", "NA", m_lightInc);
            AddPerk("Warning2", "Warning1", m_medInc);
            AddPerk("Warning3", "Warning2", m_heavyInc);

            AddPerk("DetonateSpeed1", "NA", m_lightInc);
            AddPerk("DetonateSpeed2", "DetonateSpeed1", m_medInc);
            AddPerk("DetonateSpeed3", "DetonateSpeed2", m_heavyInc);

            AddPerk("DashCharge1", "NA", m_lightInc);
            AddPerk("DashCharge2", "DashCharge1", m_medInc);
            AddPerk("DashCharge3", "DashCharge2", m_heavyInc);

            AddPerk("Dash1", "NA", m_lightInc);
            AddPerk("Dash2", "Dash1", m_medInc);
            AddPerk("Dash3", "Dash2", m_heavyInc);

            // Mega perks need all three listed tier-3 perks, each name checked in turn by
            // HasLinkedPerk.
            AddPerk("MegaPerkEvasive", "Recovery3,Jump3,Run3", m_megaInc);
            AddPerk("MegaPerkDefensive", "Warning3,ShieldRecharge3,Shield3", m_megaInc);
            AddPerk("MegaPerkOffensive", "Dash3,DashCharge3,DetonateSpeed3", m_megaInc);
        }

        /// <summary>
        /// Clears ownership and points and re-enables perks, but keeps the tree so it can be used
        /// again.
        /// </summary>
        public void Reset()
        {
            m_deactivatePerks = false;
            m_pointsCollected = 0;

            for (int i = 0; i < m_perkTree.Count; i++)
            {
                m_perkTree[i].m_hasPerk = false;
            }
        }

        public void Unload()
        {
            if (m_perkTree == null)
                return;

            // After Unload the tree is null, so every other method would throw; a second Unload
            // returns early.
            for (int i = 0; i < m_perkTree.Count; i++)
            {
                m_perkTree[i] = null;
            }

            m_perkTree.Clear();
            m_perkTree = null;
        }

        protected void AddPerk(string perkName, string perkLinkedTo, int costOfPerk, int cooldown)
        {
            m_perkTree.Add(new Perk(perkName, perkLinkedTo, costOfPerk, cooldown));
        }
        protected void AddPerk(string perkName, string perkLinkedTo, int costOfPerk)
        {
            m_perkTree.Add(new Perk(perkName, perkLinkedTo, costOfPerk));
        }

        public bool CanBuyPerk(string perkName)
        {
            Perk perk = FindPerk(perkName);

            return CanBuyPerk(perk);
        }
        public bool AnyPerksAvailable()
        {
            for (int i = 0; i < m_perkTree.Count; i++)
            {
                if (CanBuyPerk(m_perkTree[i]))
                    return true;
            }
            return false;
        }
        protected bool CanBuyPerk(Perk perk)
        {
            if (perk.m_cost < 0) return false;//Couldn't cost nothing.

            if (perk.m_hasPerk) return false;//Already Have this perk

            // With 12 points, Run2 (cost 10) can be bought only if Run1 is owned, and Run3 (cost
            // 20) can't be bought at all.
            if (perk.m_cost <= m_pointsCollected && HasLinkedPerk(perk))
            {
                return true;
            }

            return false;
        }

        protected bool HasLinkedPerk(string perkName)
        {
            Perk perk = FindPerk(perkName);

            return HasLinkedPerk(perk);
        }

        protected bool HasLinkedPerk(Perk perk)
        {
            string[] stringSeparators = new string[] { "," };
            string[] result;
            // RemoveEmptyEntries drops blanks left by stray commas; names aren't trimmed, so they
            // must match exactly.
            result = perk.m_linkedPerk.Split(stringSeparators, StringSplitOptions.RemoveEmptyEntries);

            for (int i = 0; i < result.Length; i++)
            {
                Perk linkedPerk = FindPerk(result[i]);

                // "NA" is compared with the whole link string, so it means no prerequisite only
                // when it stands alone; the placeholder found for it is never consulted.
                if (perk.m_linkedPerk == "NA")
                {
                    break;
                }
                else if (!linkedPerk.m_hasPerk)
                {
                    return false;
                }
            }

            return true;
        }

        protected Perk FindPerk(string perkName)
        {
            for (int i = 0; i < m_perkTree.Count; i++)
            {
                // The first match wins, so a duplicate name would hide the later entry.
                if (m_perkTree[i].m_perkName == perkName)
                {
                    return m_perkTree[i];
                }
            }

            return m_dudPerk;
        }

        public bool BuyPerk(string perkName)
        {
            Perk perk = FindPerk(perkName);

            return BuyPerk(perk);
        }

        protected bool BuyPerk(Perk perk)
        {
            if (CanBuyPerk(perk))
            {
                perk.m_hasPerk = true;
                // Points can't go below zero here, because CanBuyPerk required the cost to be at
                // most the points held.
                m_pointsCollected -= perk.m_cost;

                NetManager.Instance.SendPerkBought(perk.m_perkName);

                return true;
            }
            return false;
        }

        public void GiveAllPerks()
        {
            for (int i = 0; i < m_perkTree.Count; i++)
            {
                GivePerk(m_perkTree[i]);
            }
        }

        public void GivePerk(string perkName)
        {
            Perk perk = FindPerk(perkName);
            GivePerk(perk);
        }

        protected void GivePerk(Perk perk)
        {
            if (perk.m_perkName != "NoFound")
            {
                perk.m_hasPerk = true;
            }
        }

        public void TakeAllPerks()
        {
            for (int i = 0; i < m_perkTree.Count; i++)
            {
                TakePerk(m_perkTree[i]);
            }
        }

        public void TakePerk(string perkName)
        {
            Perk perk = FindPerk(perkName);
            TakePerk(perk);

        }

        protected void TakePerk(Perk perk)
        {

            if (perk.m_perkName != "NoFound")
            {
                perk.m_hasPerk = false;
            }
        }

        public void AddPoints(int points)
        {
            // There is no sign check, so negative values subtract points.
            m_pointsCollected += points;
        }

        protected void SetPoints(int points)
        {
            m_pointsCollected = points;
        }

        public int GetPoints()
        {
            return m_pointsCollected;
        }

        public int GetPerkCost(string perkName)
        {
            Perk perk = FindPerk(perkName);
            // Unknown names return the placeholder's cost of -1.
            return perk.m_cost;
        }

        public bool HasPerk(string perkName)
        {
            // While perks are deactivated every query returns false, but ownership and CanBuyPerk
            // are untouched, so perks can still be bought.
            if (m_deactivatePerks)
                return false;

            Perk perk = FindPerk(perkName);

            return perk.m_hasPerk;
        }

        #endregion
    }
}
