using System;
using System.Collections.Generic;


namespace Fluids.Code {
	/// <summary>
	/// Shared preferences class
	/// </summary>
	public class ISharedPreferences {
		/// <summary>
		/// Cache of settings
		/// </summary>
		private readonly SettingsWrapper m_preferences;
		/// <summary>
		/// Track if defaults are set
		/// </summary>
		private readonly bool m_setDefaults;
		/// <summary>
		/// Culture used for numeric conversion
		/// </summary>
		private static IFormatProvider CurrentCulture = System.Threading.Thread.CurrentThread.CurrentCulture;


		/// <summary>
		/// Construction
		/// </summary>
		/// <param name="setDefaults">Set defaults in settings</param>
		public ISharedPreferences(bool setDefaults) {
			// Every instance reads the settings file from disk afresh, so separate instances do
			// not share unsaved changes.
			m_preferences = new SettingsWrapper();
			m_setDefaults = setDefaults;
		}


		/// <summary>
		/// Construction
		/// </summary>
		public ISharedPreferences() : this(false) {}


		/// <summary>
		/// Get settings editor
		/// </summary>
		/// <returns>Settings editor</returns>
		public ISharedPreferencesEditor Edit() {
			return new ISharedPreferencesEditor(m_preferences);
		}


		/// <summary>
		/// Get string value
		/// </summary>
		/// <param name="key">Key for value to get</param>
		/// <param name="def">Default value assigned if no value exists</param>
		/// <returns>Value of stored key</returns>
		public String GetString(String key, String def) {
			// Empty or null keys are stored under "(null)", so all of them share one entry.
			if (String.IsNullOrEmpty(key)) key = "(null)";
			try {
				if (!m_preferences.Values.ContainsKey(key)) {
					if (m_setDefaults) {
						// When defaults are written, a null default is stored as an empty string
						// but null is still returned.
						if (def == null) def = String.Empty;
						m_preferences.Values[key] = def;
					}
					return def;
				}
				// A value of another type is returned as its string form.
				return m_preferences.Values[key].ToString();
			} catch {
			}
			return def;
		}


		/// <summary>
		/// Gets all of the key-value pairs
		/// </summary>
		/// <returns>Copy of all settings</returns>
		public IDictionary<String, Object> GetAll() {
			// A copy is returned so the caller may change it while the store is edited.
			return new Dictionary<String, Object>(m_preferences.Values);
		}


		/// <summary>
		/// Get integer value
		/// </summary>
		/// <param name="key">Key for value to get</param>
		/// <param name="def">Default value assigned if no value exists</param>
		/// <returns>Value of stored key</returns>
		public Int32 GetInt(String key, Int32 def) {
			if (String.IsNullOrEmpty(key)) key = "(null)";
			try {
				if (!m_preferences.Values.ContainsKey(key)) {
					if (m_setDefaults) {
						m_preferences.Values[key] = def;
					}
					return def;
				}
				// Stored values are converted rather than cast, so a number saved as text or
				// another numeric type still reads back.
				return (Int32)Convert.ChangeType(m_preferences.Values[key], typeof(Int32), CurrentCulture);
			} catch {
			}
			return def;
		}


		/// <summary>
		/// Get boolean value
		/// </summary>
		/// <param name="key">Key for value to get</param>
		/// <param name="def">Default value assigned if no value exists</param>
		/// <returns>Value of stored key</returns>
		public Boolean GetBoolean(String key, Boolean def) {
			if (String.IsNullOrEmpty(key)) key = "(null)";
			try {
				if (!m_preferences.Values.ContainsKey(key)) {
					if (m_setDefaults) {
						m_preferences.Values[key] = def;
					}
					return def;
				}
				// Conversion failure returns the default instead of throwing.
				return (Boolean)Convert.ChangeType(m_preferences.Values[key], typeof(Boolean), CurrentCulture);
			} catch {
			}
			return def;
		}


		/// <summary>
		/// Get floating point value
		/// </summary>
		/// <param name="key">Key for value to get</param>
		/// <param name="def">Default value assigned if no value exists</param>
		/// <returns>Value of stored key</returns>
		public Single GetFloat(String key, Single def) {
			if (String.IsNullOrEmpty(key)) key = "(null)";
			try {
				if (!m_preferences.Values.ContainsKey(key)) {
					if (m_setDefaults) {
						m_preferences.Values[key] = def;
					}
					return def;
				}
				return (Single)Convert.ChangeType(m_preferences.Values[key], typeof(Single), CurrentCulture);
			} catch {
			}
			return def;
		}


		/// <summary>
		/// Get long integer value
		/// </summary>
		/// <param name="key">Key for value to get</param>
		/// <param name="def">Default value assigned if no value exists</param>
		/// <returns>Value of stored key</returns>
		public Int64 GetLong(String key, Int64 def) {
			if (String.IsNullOrEmpty(key)) key = "(null)";
			try {
				if (!m_preferences.Values.ContainsKey(key)) {
					if (m_setDefaults) {
						m_preferences.Values[key] = def;
					}
					return def;
				}
				return (Int64)Convert.ChangeType(m_preferences.Values[key], typeof(Int64), CurrentCulture);
			} catch {
			}
			return def;
		}


		/// <summary>
		/// Check if setting exists
		/// </summary>
		/// <param name="key">Key to test</param>
		/// <returns>True if exists</returns>
		public Boolean Contains(String key) {
			if (String.IsNullOrEmpty(key)) key = "(null)";
			try {
				return m_preferences.Values.ContainsKey(key);
			} catch {
			}
			return false;
		}
	}
}
