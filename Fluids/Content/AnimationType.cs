/*
 * Animation ids held as int constants; None is 0 and the others run from 1 to 15 without gaps or
 * repeats.
 */
namespace Fluids.Content
{
    /// <summary>
    /// Because these are plain int constants, any int compiles where an animation id is expected,
    /// and nothing here checks the range.
    /// </summary>
    public static class AnimationType
    {
        public const int None = 0;
		
		public const int Spawn = 1;
		
		public const int Despawn = 2;
		
        public const int Cast = 3;
		
        public const int Die = 4;
		
        public const int Walk = 5;
		
        public const int Idle = 6;
		
        public const int TakeDamage = 7;
		
        public const int Dead = 8;
		
        public const int Attack = 9;
		
        public const int Prepare = 10;
		
        public const int Charge = 11;
		
		public const int Lightning = 12;
		
        public const int Attacking = 13;
		
        public const int DieFire = 14;
		
        public const int DeadFire = 15;
    }
}
