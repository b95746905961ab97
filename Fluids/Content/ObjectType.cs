/*
 * Object-kind ids held as int constants numbered 1 to 9 with no zero member, so 0 matches none of
 * them.
 */
namespace Fluids.Content
{
    public static class ObjectType
    {
        public const int StaticObject = 1;
        public const int Effect = 2;
        public const int Mobile = 3;
        public const int Dynamic = 4;
        public const int Enemy = 5;
        public const int Environment = 6;
        public const int Bonus = 7;
        public const int Trap = 8;
        public const int Loot = 9;
    }
}
