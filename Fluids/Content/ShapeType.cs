/*
 * Shape-kind ids held as int constants 1 to 3; 0 matches none.
 */
namespace Fluids.Content
{
    public static class ShapeType
    {
        public const int CircleShape = 1;
		
        public const int RectangleShape = 2;

        public const int ComplexShape = 3;
    }
}
