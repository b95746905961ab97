/*
 * Holds the immutable values of one effect element, as built by ContentManager.LoadEffect.
 */
using System;
using ElmeTro.Utility;

namespace Fluids.Content
{
    public class EffectTemplate
    {
        public readonly String   ID;
        public readonly String   SpriteId;
        /// <summary>
        /// Always nonzero when built by LoadEffect, because type 0 is rejected there.
        /// </summary>
        public readonly int      Type;
        public readonly float    Duration;
        public readonly float    Speed;
        public readonly float    FadeDuration;
        public readonly float    FadeInDuration;
        
        /// <summary>
        /// Duration comes before speed in the parameter list.
        /// </summary>
        public EffectTemplate(String id, String spriteId, int type, float duration, float speed, float fadeDuration, float fadeInDuration)
        {
            ID              = id;
            SpriteId        = spriteId;
            Duration        = duration;
            Type            = type;
            Speed           = speed;
            FadeDuration    = fadeDuration;
            FadeInDuration  = fadeInDuration;
        }
    }
}
