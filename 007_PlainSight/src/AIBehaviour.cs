namespace PlainSight
{
    /// <summary>
    /// The tuning a bot (PSLocalAI) plays with. Times are in seconds, probabilities are chances per
    /// AI update, attackRangeVar scales the squared attack range and jumpEveryPercDev is the percent
    /// spread of jumpEvery. The difficulty ("Easy", "Medium" or "Hard", PSLocalAI.botDifficulty)
    /// sets how often the bot thinks and how likely it is to act.
    /// </summary>
    public class AIBehaviour
    {
        public float movementSpeed = 1f;
        public float attackRangeVar = 1f;
        public float updateAiEvery;
        public float checkCurrentTargetEvery = 2f;
        public float maxTargetTrack = 5f;
        public double chargeDuration = 0.8;
        public double evadeDuration = 0.5;
        public float attackProbability;
        public float attackDeviateProbability = 0.3f;
        public float blockProbability;
        public float doubleJumpProbability = 0.3f;
        public float detonateProbability;
        public float minPctScoreToDetonate = 0.3f;
        public float requiredProximityPercentageDetonate = 0.5f;
        public float jumpEvery = 4f;
        public float jumpEveryPercDev = 50f;
        public bool targetOnlyPlayer0 = false;

        /// <summary>
        /// 0.5 for Easy, 0.75 for Medium, 1 for Hard.
        /// </summary>
        protected float m_skill;

        public AIBehaviour(string difficulty)
        {
            m_skill = difficulty == "Hard" ? 1f : difficulty == "Medium" ? 0.75f : 0.5f;
            updateAiEvery = 0.1f / m_skill;
            attackProbability = 0.5f * m_skill;
            blockProbability = 0.4f * m_skill;
            detonateProbability = 0.3f * m_skill;
        }
    }

    /// <summary>
    /// Cautious: blocks and evades often and only detonates with a large score near many enemies.
    /// </summary>
    public class AIBehaviour_Robin : AIBehaviour
    {
        public AIBehaviour_Robin(string difficulty)
            : base(difficulty)
        {
            blockProbability = 0.7f * m_skill;
            attackProbability = 0.35f * m_skill;
            evadeDuration = 0.8;
            minPctScoreToDetonate = 0.5f;
            requiredProximityPercentageDetonate = 0.7f;
        }
    }

    /// <summary>
    /// Aggressive: attacks most often with short charges and switches to nearer targets quickly.
    /// </summary>
    public class AIBehaviour_Syvozo : AIBehaviour
    {
        public AIBehaviour_Syvozo(string difficulty)
            : base(difficulty)
        {
            attackProbability = 0.8f * m_skill;
            chargeDuration = 0.5;
            attackRangeVar = 1.3f;
            checkCurrentTargetEvery = 1f;
            maxTargetTrack = 2f;
        }
    }

    /// <summary>
    /// Relentless: keeps its target, charges fully and detonates early and readily.
    /// </summary>
    public class AIBehaviour_TheTerminator : AIBehaviour
    {
        public AIBehaviour_TheTerminator(string difficulty)
            : base(difficulty)
        {
            maxTargetTrack = 12f;
            checkCurrentTargetEvery = 4f;
            chargeDuration = 1.2;
            detonateProbability = 0.6f * m_skill;
            minPctScoreToDetonate = 0.2f;
            requiredProximityPercentageDetonate = 0.35f;
        }
    }

    /// <summary>
    /// Agile: jumps and double-jumps a lot and moves fast, attacking less.
    /// </summary>
    public class AIBehaviour_Valbetix : AIBehaviour
    {
        public AIBehaviour_Valbetix(string difficulty)
            : base(difficulty)
        {
            jumpEvery = 1.5f;
            jumpEveryPercDev = 30f;
            doubleJumpProbability = 0.7f;
            evadeDuration = 0.7;
            attackProbability = 0.4f * m_skill;
        }
    }
}
