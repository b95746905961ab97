/*
 * Byte-sized metaball colors; Mask selects the low seven bits, Force the top bit.
 */
namespace Fluids.BusinessLogic.MiniGames
{
    public enum MetaballColor : byte
    {
        Default = 0,

        Green = 1,

        Red = 2,

        Yellow = 3,

        Blue = 4,

        Violet = 5,

        Black = 6,

		Mask = 127,
		Force = 128
    }
}
