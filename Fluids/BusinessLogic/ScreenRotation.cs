/*
 * Bit flags for allowed screen orientations; the Any, Current and All members are unions of the
 * single bits below.
 */
using System;

namespace Fluids.BusinessLogic
{
    [Flags]
    public enum ScreenRotation
    {
        Default = 0,
        Portrait = 1,
        PortraitUp = 2,
        LandscapeLeft = 4,
        LandscapeRight = 8,
        /// <summary>
        /// Current is its own bit, 16, and All leaves it out.
        /// </summary>
        Current = 16,

        AnyPortrait = Portrait | PortraitUp,
        AnyLandscape = LandscapeLeft | LandscapeRight,
        CurrentPortrait = AnyPortrait | Current,
        CurrentLandscape = AnyLandscape | Current,
        All = AnyPortrait | AnyLandscape,
    }
}
