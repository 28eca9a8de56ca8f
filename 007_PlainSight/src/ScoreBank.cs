/*
 * Keeps a score as two values. The true score is what all scoring logic reads and changes. A
 * display score trails it in steps of 0.1 and drives the colour, the scale and the size label.
 * Setting CurrentScore clamps the value to the range zero through the maximum and advances the
 * display score by one step. Each move of the display score recomputes how far it is from the
 * start score to the maximum. Banks move points between each other by absorbing.
 */
#region Using Statements
using FenmeNia;
using Microsoft.Xna.Framework;
using System;
using System.CodeDom;
#endregion

namespace PlainSight
{
    public class ScoreBank
    {
        // NOTE: Score adjustment is pretty confusing. transitionScore is used for tweening. currentScore is the true
        // score when dealing with all scoring logic. There's probably a better way to do this.

        private float startScore;
        private float maxScore;
        private float transitionScore;
        private float currentScore; // TRUE score. This is useful for when you reset the within loop and don't want the score to smoothly scale.
        // Color thresholds
        private float white;
        private float red;
        private float yellow;
        private float green;
        private float blue;
        private uint multiplier;
        private float fractionOfMaxScore;
        private float absorptionFraction;
        private string size;

        public uint StartScore
        {
            get { return (uint)startScore; }
        }

        public uint MaxScore
        {
            get { return (uint)maxScore; }
        }

        public float CurrentScore
        {
            get { return currentScore; }
            // Each set also takes one display step, so the display score moves even without a
            // separate Update call.
            set
            {
                currentScore = value;
                currentScore = MathHelper.Clamp(currentScore, 0.0f, maxScore);
                Update();
            }
        }

        public float TransitionScore
        {
            get { return transitionScore; }
        }

        public float FractionOfMaxScore
        {
            get { return fractionOfMaxScore; }
        }

        public uint Multiplier
        {
            get { return multiplier; }
            set { multiplier = value; }
        }

        public string Size
        {
            get { return size; }
        }

        public float AbsorptionFraction
        {
            get { return absorptionFraction; }
        }

        public ScoreBank(uint startScore, uint maxScore, float absorptionFraction)
        {
            this.startScore = (float)startScore;
            this.maxScore = (float)maxScore;
            this.absorptionFraction = absorptionFraction;
            SetColorThresholds();
            Reset();
        }

        /// <summary>
        /// With start 10 and maximum 100 the band edges are blue 10, green 25, yellow 50, red 75
        /// and white 100; green, yellow and red are quarters of the maximum whatever the start
        /// score is.
        /// </summary>
        private void SetColorThresholds()
        {
            blue = startScore;
            green = maxScore / 4.0f;
            yellow = green * 2.0f;
            red = maxScore - green;
            white = maxScore;
        }

        public void Absorb(ScoreBank absorbedBank, uint multiplier)
        {
            float points;
            if (absorptionFraction == 1.0f)
            {
                points = absorbedBank.CurrentScore;
            }
            else
            {
                // A partial share is truncated to whole points but never below 1: a bank holding 7
                // at fraction 0.25 gives 1.75, truncated to 1, and a bank holding 2 gives 0.5,
                // raised to 1. The absorbed bank loses the points once, while the absorber gains
                // them times the multiplier.
                float amount = absorbedBank.CurrentScore * absorptionFraction;
                points = amount < 1.0f ? 1.0f : (float)Math.Truncate(amount);
            }
            CurrentScore += points * (float)multiplier;
            absorbedBank.CurrentScore -= points;
        }

        public void AbsorbWithMultiplier(ScoreBank absorbedBank)
        {
            // Takes the other bank's whole score scaled by that bank's own multiplier. It then
            // resets that bank to its start score, not to zero, with its multiplier back to 1.
            CurrentScore += absorbedBank.CurrentScore * (float)absorbedBank.Multiplier;
            absorbedBank.Reset();
        }

        public void Reset()
        {
            CurrentScore = startScore;
            // The setter above has already stepped the display score, so it is snapped here
            // afterwards; this order makes a reset jump rather than tween.
            transitionScore = startScore;
            multiplier = 1;
            Recalculate();
        }

        public Vector4 GetColor()
        {
            Vector4 scoreColor;
            if (transitionScore == blue)
            {
                scoreColor = new Vector4(0.0f, 0.0f, 1.0f, 1.0f);
            }
            else if (transitionScore <= green)
            {
                float fraction = (transitionScore - blue) / (green - blue);
                scoreColor = new Vector4(0.0f, fraction, 1.0f, 1.0f);
            }
            else if (transitionScore <= yellow)
            {
                // Each band blends between its edge colours by how far the display score is
                // through it: at 40, between edges 25 and 50, the fraction is 0.6, which gives
                // (0.6, 1, 0.4).
                float fraction = (transitionScore - green) / (yellow - green);
                scoreColor = new Vector4(fraction, 1.0f, 1.0f - fraction, 1.0f);
            }
            else if (transitionScore <= red)
            {
                float fraction = (transitionScore - yellow) / (red - yellow);
                scoreColor = new Vector4(1.0f, 1.0f - fraction, 0.0f, 1.0f);
            }
            else
            {
                float fraction = (transitionScore - red) / (white - red);
                scoreColor = new Vector4(1.0f, fraction, fraction, 1.0f);
            }
            return scoreColor;
        }

        public float GetScale() // TRANSITION SCORE
        {
            // Maps the display fraction linearly to a scale of 1 at the start score and 10 at the
            // maximum; halfway gives 5.5.
            return 1.0f + fractionOfMaxScore * 9.0f;
        }

        private void UpdateSizeString()
        {
            // The cut-offs are 0.3 and 0.6 of the way from the start score to the maximum.
            if (fractionOfMaxScore < 0.3f)
            {
                size = "small";
            }
            else if (fractionOfMaxScore < 0.6f)
            {
                size = "med";
            }
            else
            {
                size = "big";
            }
        }

        // Scale the numbers based on the amount
        public void Update() // TRANSITION SCORE
        {
            float threshold = 0.1f;
            // Moves only when the gap exceeds 0.1, so the display score can settle up to 0.1 away
            // from the true score; a gap of 1 takes ten calls.
            if (transitionScore < currentScore - threshold)
            {
                transitionScore += threshold;
                Recalculate();
            }
            else if (transitionScore > currentScore + threshold)
            {
                transitionScore -= threshold;
                Recalculate();
            }
        }

        public void UpdateWithoutScaling() // TRANSITION SCORE
        {
            // Snaps without calling Recalculate, so FractionOfMaxScore, the scale and Size keep
            // their last stepped values until the display score next moves.
            if (transitionScore != currentScore)
            {
                transitionScore = currentScore;
            }
        }

        private void Recalculate()
        {
            fractionOfMaxScore = (transitionScore - startScore) / (maxScore - startScore);
            UpdateSizeString();
        }
    }
}
