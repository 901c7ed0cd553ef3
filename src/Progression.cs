using System;

namespace SkillPenaltyFix
{
    /// <summary>
    /// A skill's total progress: the requirements of every whole level reached, plus what the
    /// current level and accumulator hold.
    /// </summary>
    internal static class Progression
    {
        internal static double Read(float level, float accumulator, Func<float, float> requirement)
        {
            // NaN or infinite input is returned as NaN or infinite progress, which the caller
            // skips, instead of counting levels forever.
            if (!float.IsFinite(level) || !float.IsFinite(accumulator))
            {
                return level + accumulator;
            }

            var whole = (float)Math.Floor(level);
            var total = 0d;
            for (var below = 0f; below < whole; below++)
            {
                total += requirement(below);
            }
            return total + (level - whole) * (double)requirement(whole) + accumulator;
        }

        internal static double AfterPenalty(double progress, float lossPercent)
        {
            return progress * (100d - lossPercent) / 100d;
        }

        internal static (float Level, float Residual) Encode(double progress, Func<float, float> requirement)
        {
            // The sum is built in the same order as Read builds it, so an unchanged progress gives
            // back its level exactly.
            var level = 0f;
            var spent = 0d;
            while (progress >= spent + requirement(level))
            {
                spent += requirement(level);
                level++;
            }
            return (level, (float)(progress - spent));
        }
    }
}
