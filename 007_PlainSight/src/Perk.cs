namespace PlainSight
{
    /// <summary>
    /// One entry of a perk tree: its cost, the comma-separated perks it needs ("NA" for none), its
    /// cooldown in seconds and whether it is owned.
    /// </summary>
    public class Perk
    {
        public string m_perkName;
        public string m_linkedPerk;
        public int m_cost;
        public float m_cooldown;
        public bool m_hasPerk;

        public Perk(string perkName, string linkedPerk, int cost)
            : this(perkName, linkedPerk, cost, 0)
        {
        }

        public Perk(string perkName, string linkedPerk, int cost, int cooldown)
        {
            m_perkName = perkName;
            m_linkedPerk = linkedPerk;
            m_cost = cost;
            m_cooldown = cooldown;
            m_hasPerk = false;
        }
    }
}
