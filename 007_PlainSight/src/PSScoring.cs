#region Using Statements
using Microsoft.Xna.Framework;
using System;
using System.Linq;

using FenmeNia.IO;
#endregion

namespace PlainSight
{
    /// <summary>
    /// Prototype scoring system
    /// </summary>
    public static class PSScoring
    {
        /// <summary>
        /// Lowest score a character can have. Used as the zero point for the fraction, scale and
        /// colour ranges, so SetupScoring must keep it below the max score.
        /// </summary>
        static uint s_startScore = 1;
        static uint s_maxScore = uint.MaxValue;

        /// <summary>
        /// The maximum score
        /// </summary>
        public static uint MaxScore { get { return s_maxScore; } }

        /// <summary>
        /// Set up scoring ranges for game script
        /// </summary>
        /// <param name="startScore">The lower bound for the character scores</param>
        /// <param name="maxScore">The upper bound for the character scores</param>
        public static void SetupScoring(uint startScore, uint maxScore)
        {
            // Use the values defined in the game script
            s_startScore = startScore;
            // No check is made that maxScore is greater than startScore. If the two are equal,
            // GetFractionOfMaxScore divides by zero.
            s_maxScore = maxScore;
        }

        /// <summary>
        /// Gets the amount of score that will be transferred when the character is hit.
        /// The higher the score the more that is transferred on hits
        /// </summary>
        /// <returns></returns>
        public static float GetAbsorbedScore(PSServerCharacter victim)
        {
            // If we are in one hit kills then the entire score is transferred to 
            // the killing characters
            if (NetManager.Instance.GameInfo.OneHitKills)
                return victim.CurrentFrameState.UnbankedScore;

            // If not we give the player half their current score
            // Not that half of 1 is less than 1 so clamp that to 1 so the game can progress
            float score = victim.CurrentFrameState.UnbankedScore * 0.5f;
            // Half the score, with the fraction dropped, and never less than 1. For example, 7
            // gives 3.5 and returns 3, while 1 gives 0.5 and returns 1.
            return score < 1.0f ? 1.0f : (float)Math.Truncate(score);
        }

        /// <summary>
        /// Clamp given value to the max score
        /// </summary>
        public static float ClampScore(float score)
        {
            // The float cast of a large uint is rounded. uint.MaxValue becomes 4294967296, so the
            // cap can be one above the uint range.
            if (score > (float)s_maxScore)
                score = (float)s_maxScore;
            return score;
        }

        /// <summary>
        /// Returns the scale size of the character model based on how well the player is doing
        /// </summary>
        public static float GetScale(float score)
        {
            float scale = GetFractionOfMaxScore(score);
            // Gives a scale of 1 at the start score and 6 at the max score. Half way, at a
            // fraction of 0.5, gives 3.5.
            return 1.0f + scale * 5.0f;
        }

        /// <summary>
        /// PSScoring Prototype Color (Lerps from blue, to green, to red, to gray);
        /// </summary>  
        public static Vector4 GetColor(float unbankedScore)
        {
            Vector4 color;
            float score = unbankedScore;
            float start = (float)s_startScore;
            
            // Range 
            float range = (float)s_maxScore;
            // Splits 0 to max into quarters. With a max of 100 the colour bands end at 25 (blue),
            // 50 (green), 75 (red) and 100 (gray).
            float blueRange = range / 4.0f;
            float greenRange = blueRange * 2.0f;
            float redRange = range - blueRange;
            float grayRange = range;

            // Exact float comparison. Any score just above start falls into the blue band, where
            // green starts at 0.
            if (score == start)
            {
                color = new Vector4(0.04f, 0.04f, 1.0f, 0.75f);
            }
            else if (score <= blueRange)
            {
                float amount = (score - start) / (blueRange - start);
                color = new Vector4(0.04f, amount, 1.0f, 0.75f);
            }
            else if (score <= greenRange)
            {
                float amount = (score - blueRange) / (greenRange - blueRange);
                color = new Vector4(amount, 1.0f, 1.0f - amount, 0.75f);
            } 
            else if (score <= redRange)
            {
                float amount = (score - greenRange) / (redRange - greenRange);
                color = new Vector4(1.0f, 1.0f - amount, 0.04f, 0.75f);
            }
            else
            {
                // Above the max score, amount goes past 1. The result is not clamped.
                float amount = (score - redRange) / (grayRange - redRange);
                color = new Vector4(1.0f, amount, amount, 0.75f);
            }
            return color;
        }


        /// <summary>
        /// Gets the size string from the character's score
        /// </summary>
        public static string GetSizeString(float score)
        {
            float scale = GetFractionOfMaxScore(score);
            // A size label from the fraction of the range: under 0.3 is "small", under 0.6 is
            // "med", anything else is "big".
            return (scale < 0.3f) ? "small" : ((scale < 0.6f) ? "med" : "big");
        }

        /// <summary>
        /// Gets the size string from the character's scale
        /// </summary>
        public static string GetSizeStringFromScale(float scale)
        {
            // The limits here are 0.35 and 0.7 of the max score, not a fraction of the
            // start-to-max range. This can give a different label from GetSizeString for the same
            // character.
            return (scale < GetScale((float)s_maxScore * 0.35f)) ? "small" : ((scale < GetScale((float)s_maxScore * 0.7f)) ? "med" : "big");
        }

        /// <summary>
        /// Get the fraction (0-1) of the way to the max score with the given score
        /// </summary>
        public static float GetFractionOfMaxScore(float score)
        {
            // Negative below startScore and above 1 past maxScore. For example, start 1, max 101
            // and score 51 give 0.5.
            float fraction = (score - (float)s_startScore) / (s_maxScore - s_startScore);
            return fraction;
        }
    }
}
