using FenmeNia.Entities.GameEntities;
using PlainSight;

namespace PlainSightServer
{
    public sealed partial class DedicatedServer
    {
        /// <summary>
        /// As GameplayScreen.CheckVoidZones: a player inside a void zone (type 1) of another team
        /// has perks forced off and loses the power-up; otherwise the rule set decides.
        /// </summary>
        private void CheckVoidZones(byte playerID)
        {
            bool hasZoning = false;
            for (int i = 0; i < Level.Instance.ZoneObjects.Count; i++)
            {
                ZoneObject zone = Level.Instance.ZoneObjects[i];
                if (zone.ObjectType == 1 && m_characters[zone.Owner].TeamID != m_characters[playerID].TeamID
                    && zone.IsWithinZone(m_characters[playerID].actualState.Position))
                {
                    hasZoning = true;
                    break;
                }
            }

            if (hasZoning)
            {
                m_characters[playerID].m_perkSystem.DeactivatePerks = true;
                if (m_server.Players[playerID] != null)
                    m_server.Players[playerID].UnsetPowerUp();
            }
            else
            {
                m_characters[playerID].m_perkSystem.DeactivatePerks = m_ruleSet.AreCharacterPerksDisabled(playerID);
            }
        }
    }
}
