/*
 * Holds one level of a stage, as built by LoadLevel.
 */
using System;
using ElmeTro.Utility;

namespace Fluids.Content
{
    public class LevelTemplate
    {
        public readonly String   StageId;
        public readonly String   ID;
        /// <summary>
        /// Filled from the level's sceneId attribute, which the scene lookup uses as its key.
        /// </summary>
        public readonly String   BackgroundId;
        public readonly int      Time;
        public readonly int      ThreeStarsScore;
        public readonly int      TwoStarsScore;
        public readonly String   Definition;
        /// <summary>
        /// Never null when built by LoadLevel; it has at least one element, and that element is ""
        /// when the attribute is absent.
        /// </summary>
        public readonly String[] Target;
        /// <summary>
        /// Null when the level has no tutorial attribute.
        /// </summary>
        public readonly String   Tutorial;

        /// <summary>
        /// twoStars comes before threeStars, so swapping the arguments silently mixes up the score
        /// thresholds.
        /// </summary>
        public LevelTemplate(String stageId, String levelId, String backgroundId, int time, int twoStars, int threeStars, String definition, String[] target, String tutorial)
        {
            StageId         = stageId;
            ID              = levelId;
            BackgroundId    = backgroundId;
            Time            = time;
            Definition      = definition;
            ThreeStarsScore = threeStars;
            TwoStarsScore   = twoStars;
            Target          = target;
            Tutorial        = tutorial;
        }
    }
}
