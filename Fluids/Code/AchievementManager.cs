/*
 * Maps game-side achievement ids to Steam achievement and stat names and, when built with Steam
 * enabled, sends progress to Steam and reads back unlocked achievements. The constructor fills the
 * table, registers Steam callbacks that only log results, and publishes itself through the static
 * Instance. RecordAchievement sets either a stat or an achievement and then stores stats, while
 * GetAchievements queries each entry. With Steam off, RecordAchievement only checks and logs ids,
 * and GetAchievements returns an empty array.
 */
using System;
using System.Collections.Generic;
using Steamworks;

namespace Fluids.Code
{
	public class AchievementManager
	{
		/// <summary>
		/// Set by each constructor call, so Instance returns the most recently built manager and is
		/// null before any is built.
		/// </summary>
		private static AchievementManager s_instance;

		/// <summary>
		/// One table entry: Flat entries use only SteamID, while IntStat entries also name a Steam
		/// stat and the value at which it counts as reached.
		/// </summary>
		private struct Achievement
		{
			public readonly AchievementType Type;
			public readonly string SteamID;
			public readonly string StatID;
			public readonly int MaxLevel;

			public Achievement(AchievementType type, string steamId, string statId, int maxLevel)
			{
				Type = type;
				SteamID = steamId;
				StatID = statId;
				MaxLevel = maxLevel;
			}
		}

		private enum AchievementType
		{
			None,
			Flat,
			IntStat
		}

		private readonly Dictionary<string, Achievement> m_steamAchievements;
		private readonly bool m_useSteam;

		public AchievementManager(bool useSteam)
		{
			s_instance = this;
			m_useSteam = useSteam;

			m_steamAchievements = new Dictionary<string, Achievement>();
			m_steamAchievements.Add("stage_blue", new Achievement(AchievementType.Flat, "ach_stage_blue", string.Empty, 0));
			m_steamAchievements.Add("stage_green", new Achievement(AchievementType.Flat, "ach_stage_green", string.Empty, 0));
			m_steamAchievements.Add("stage_red", new Achievement(AchievementType.Flat, "ach_stage_red", string.Empty, 0));
			m_steamAchievements.Add("stage_brown", new Achievement(AchievementType.Flat, "ach_stage_brown", string.Empty, 0));
			m_steamAchievements.Add("stage_black", new Achievement(AchievementType.Flat, "ach_stage_black", string.Empty, 0));

			m_steamAchievements.Add("elixir_blue", new Achievement(AchievementType.Flat, "ach_blue", string.Empty, 0));
			m_steamAchievements.Add("elixir_green", new Achievement(AchievementType.Flat, "ach_green", string.Empty, 0));
			m_steamAchievements.Add("elixir_red", new Achievement(AchievementType.Flat, "ach_red", string.Empty, 0));
			m_steamAchievements.Add("elixir_neutral", new Achievement(AchievementType.Flat, "ach_neutral", string.Empty, 0));
			m_steamAchievements.Add("elixir_yellow", new Achievement(AchievementType.Flat, "ach_yellow", string.Empty, 0));
			m_steamAchievements.Add("elixir_violet", new Achievement(AchievementType.Flat, "ach_violet", string.Empty, 0));

			m_steamAchievements.Add("hole", new Achievement(AchievementType.Flat, "ach_hole", string.Empty, 0));
			m_steamAchievements.Add("edge", new Achievement(AchievementType.Flat, "ach_edge", string.Empty, 0));
			m_steamAchievements.Add("skip", new Achievement(AchievementType.Flat, "ach_skip", string.Empty, 0));

			// Star entries are IntStat, so the level passed in is a count written to the stat,
			// capped at MaxLevel.
			m_steamAchievements.Add("win_1_star", new Achievement(AchievementType.IntStat, "ach_star_1", "complete_1_star", 10));
			m_steamAchievements.Add("win_2_star", new Achievement(AchievementType.IntStat, "ach_star_2", "complete_2_star", 25));
			m_steamAchievements.Add("win_3_star", new Achievement(AchievementType.IntStat, "ach_star_3", "complete_3_star", 50));

			// When Steam is off the callback fields stay null and no handler is registered.
			if(m_useSteam)
			{
				m_UserStatsReceived = Callback<UserStatsReceived_t>.Create(OnUserStatsReceived);
				m_UserStatsStored = Callback<UserStatsStored_t>.Create(OnUserStatsStored);
				m_UserAchievementStored = Callback<UserAchievementStored_t>.Create(OnAchievementStored);
			}
		}

		public static AchievementManager Instance { get { return s_instance; } }

		public void RecordAchievement(string id, int level)
		{
			Achievement ach;
			if(!m_steamAchievements.TryGetValue(id, out ach))
			{
				Console.Error.WriteLine("Asked to record unknown achievement {0}", id);
				return;
			}

			if(ach.Type == AchievementType.IntStat)
			{
				if (m_useSteam)
				{
					// Clamped to MaxLevel, e.g. win_2_star with level 30 writes 25, while level 7
					// writes 7 and skips the log below.
					bool result = SteamUserStats.SetStat(ach.StatID, Math.Min(level, ach.MaxLevel));
					Console.WriteLine("Steam stat set result: " + result);
				}

				// Only logs; the achievement itself is not set from this branch.
				if(level >= ach.MaxLevel)
				{
					Console.WriteLine("Stat {0} raised to unlock achievement {1}[{2}]", ach.StatID, id, ach.SteamID);
				}
			}
			else if(ach.Type == AchievementType.Flat)
			{
				// The level argument is ignored for Flat entries.
				if (m_useSteam)
				{
					bool result = SteamUserStats.SetAchievement(ach.SteamID);
					Console.WriteLine("Steam achievement set result: " + result);
				}
			}

			// Runs after every known id, whichever branch ran, so each recorded change is sent to
			// Steam rather than left pending locally.
			if (m_useSteam)
			{
				SteamUserStats.StoreStats();
			}
		}

		public IList<string> GetAchievements()
		{
			if (m_useSteam)
			{
				List<string> result = new List<string>();
				foreach (KeyValuePair<string, Achievement> kv in m_steamAchievements)
				{
					bool done;
					// An entry whose query fails is skipped like a locked one, and IntStat entries
					// are checked by their SteamID as well.
					if (SteamUserStats.GetAchievement(kv.Value.SteamID, out done) && done) { result.Add(kv.Key); }
				}

				return result;
			}

			// Without Steam nothing is reported as unlocked.
			return new string[0];
		}

		#region Steam callbacks

		protected Callback<UserStatsReceived_t> m_UserStatsReceived;
		protected Callback<UserStatsStored_t> m_UserStatsStored;
		protected Callback<UserAchievementStored_t> m_UserAchievementStored;

		private void OnUserStatsReceived(UserStatsReceived_t pCallback)
		{
			Console.WriteLine("OnUserStatsReceived callback, result " + pCallback.m_eResult);
		}

		private void OnUserStatsStored(UserStatsStored_t pCallback)
		{
			Console.WriteLine("OnUserStatsStored callback, result" + pCallback.m_eResult);
		}

		private void OnAchievementStored(UserAchievementStored_t pCallback)
		{
			Console.WriteLine("OnAchievementStored callback, result " + pCallback.m_rgchAchievementName);
		}

		#endregion
	}
}
