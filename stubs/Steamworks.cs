// Stand-in for the Steam client API (Steamworks). No Steam client runs here: the "DLL" answers as
// present, SteamAPI.Init always fails, user stats are only kept in memory and no callback is ever
// dispatched.
using System.Collections.Generic;

namespace Steamworks
{
    /// <summary>
    /// Answers whether the native Steam library is present. It always is, so that the caller goes
    /// on to SteamAPI.Init, which then fails.
    /// </summary>
    public static class DllCheck
    {
        public static bool Test()
        {
            return true;
        }
    }

    /// <summary>
    /// Start and stop of the Steam client connection. There is no client, so Init never succeeds.
    /// </summary>
    public static class SteamAPI
    {
        public static bool Init()
        {
            return false;
        }

        public static bool RestartAppIfNecessary(AppId_t appId)
        {
            return false;
        }

        public static void Shutdown()
        {
        }

        public static void RunCallbacks()
        {
        }
    }

    /// <summary>
    /// Application queries. The game language is always English.
    /// </summary>
    public static class SteamApps
    {
        public static string GetCurrentGameLanguage()
        {
            return "english";
        }
    }

    /// <summary>
    /// A Steam application id.
    /// </summary>
    public struct AppId_t
    {
        public uint m_AppId;

        public AppId_t(uint value)
        {
            m_AppId = value;
        }

        public static explicit operator AppId_t(uint value)
        {
            return new AppId_t(value);
        }
    }

    /// <summary>
    /// Stats and achievements of the current user, kept in memory only. Nothing is sent anywhere.
    /// </summary>
    public static class SteamUserStats
    {
        private static readonly object s_lock = new object();
        private static readonly Dictionary<string, int> s_stats = new Dictionary<string, int>();
        private static readonly HashSet<string> s_achievements = new HashSet<string>();

        public static bool SetStat(string name, int value)
        {
            if (name == null)
            {
                return false;
            }

            lock (s_lock)
            {
                s_stats[name] = value;
            }

            return true;
        }

        public static bool SetAchievement(string name)
        {
            if (name == null)
            {
                return false;
            }

            lock (s_lock)
            {
                s_achievements.Add(name);
            }

            return true;
        }

        public static bool StoreStats()
        {
            return true;
        }

        public static bool GetAchievement(string name, out bool achieved)
        {
            lock (s_lock)
            {
                achieved = name != null && s_achievements.Contains(name);
            }

            return true;
        }
    }

    /// <summary>
    /// A registration for callbacks of payload type T. It keeps the delegate, but no client runs,
    /// so nothing is ever dispatched to it.
    /// </summary>
    public class Callback<T>
    {
        public delegate void DispatchDelegate(T param);

        private readonly DispatchDelegate m_func;

        private Callback(DispatchDelegate func)
        {
            m_func = func;
        }

        public static Callback<T> Create(DispatchDelegate func)
        {
            return new Callback<T>(func);
        }
    }

    /// <summary>
    /// Result codes of Steam calls.
    /// </summary>
    public enum EResult
    {
        k_EResultOK = 1,
        k_EResultFail = 2,
    }

    /// <summary>
    /// Payload: the user's stats arrived.
    /// </summary>
    public struct UserStatsReceived_t
    {
        public EResult m_eResult;
    }

    /// <summary>
    /// Payload: the user's stats were stored.
    /// </summary>
    public struct UserStatsStored_t
    {
        public EResult m_eResult;
    }

    /// <summary>
    /// Payload: an achievement was stored.
    /// </summary>
    public struct UserAchievementStored_t
    {
        public string m_rgchAchievementName;
    }
}
