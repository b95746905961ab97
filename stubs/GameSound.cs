// Stand-in for the engine's sound device (ElmeTro.Utility.GameSound). There is no sound device
// here: nothing plays, and what would play is written to the console.
using System;

namespace ElmeTro.Utility
{
    /// <summary>
    /// Sound effects and music. Keeps the on/off switches and writes one console line per sound
    /// or music request that would be heard. Music never finishes, so onFinished is never called.
    /// </summary>
    public static class GameSound
    {
        private static bool s_soundEnabled;
        private static bool s_musicEnabled;
        private static string s_music;

        public static bool SoundEnabled
        {
            get { return s_soundEnabled; }
            set { s_soundEnabled = value; }
        }

        public static bool MusicEnabled
        {
            get { return s_musicEnabled; }
            set { s_musicEnabled = value; }
        }

        public static bool Init(string folder, int channels)
        {
            return true;
        }

        public static void Deinit()
        {
        }

        public static void PlaySound(string id, float volume)
        {
            if (s_soundEnabled)
            {
                Console.WriteLine("sound: " + id + " (volume " + volume + ")");
            }
        }

        public static void PlayMusic(string id, Action<string> onFinished = null)
        {
            if (id == null)
            {
                if (s_music != null)
                {
                    Console.WriteLine("music stopped");
                }

                s_music = null;
                return;
            }

            if (s_musicEnabled)
            {
                s_music = id;
                Console.WriteLine("music: " + id);
            }
        }
    }
}
