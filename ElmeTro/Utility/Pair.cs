/*
 * Immutable holders of two or three values, set once by the constructor; GameScreen keeps each
 * level target as a Triple of colour name, colour and count.
 */
namespace ElmeTro.Utility
{
    public class Pair<T1, T2>
    {
        public readonly T1 First;
        public readonly T2 Second;

        public Pair(T1 first, T2 second)
        {
            First = first;
            Second = second;
        }
    }

    public class Triple<T1, T2, T3>
    {
        public readonly T1 First;
        public readonly T2 Second;
        public readonly T3 Third;

        public Triple(T1 first, T2 second, T3 third)
        {
            First = first;
            Second = second;
            Third = third;
        }
    }
}
