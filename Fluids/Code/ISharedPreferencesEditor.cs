using System;
using System.Collections.Generic;


namespace Fluids.Code {
	/// <summary>
	/// Editor for storing preferences
	/// </summary>
	public class ISharedPreferencesEditor {
		/// <summary>
		/// Settings storage
		/// </summary>
		private readonly SettingsWrapper m_preferences;


		/// <summary>
		/// Construction
		/// </summary>
		/// <param name="preferences">Settings storage</param>
		internal ISharedPreferencesEditor(SettingsWrapper preferences) {
			m_preferences = preferences;
		}


		/// <summary>
		/// Save string value to settings
		/// </summary>
		/// <param name="key">Key identifier</param>
		/// <param name="value">Value to store</param>
		public void PutString(String key, String value) {
			if (String.IsNullOrEmpty(key)) key = "(null)";
			// A null value is stored as an empty string, so reading it back never gives null.
			if (value == null) value = string.Empty;
			// Changes go only to the in-memory store until Commit writes the file.
			m_preferences.Values[key] = value;
		}


		/// <summary>
		/// Save boolean value to settings
		/// </summary>
		/// <param name="key">Key identifier</param>
		/// <param name="value">Value to store</param>
		public void PutBoolean(String key, Boolean value) {
			if (String.IsNullOrEmpty(key)) key = "(null)";
			m_preferences.Values[key] = value;
		}


		/// <summary>
		/// Save integer value to settings
		/// </summary>
		/// <param name="key">Key identifier</param>
		/// <param name="value">Value to store</param>
		public void PutInt(String key, Int32 value) {
			if (String.IsNullOrEmpty(key)) key = "(null)";
			m_preferences.Values[key] = value;
		}


		/// <summary>
		/// Save floating point value to settings
		/// </summary>
		/// <param name="key">Key identifier</param>
		/// <param name="value">Value to store</param>
		public void PutFloat(String key, Single value) {
			if (String.IsNullOrEmpty(key)) key = "(null)";
			m_preferences.Values[key] = value;
		}


		/// <summary>
		/// Save long integer value to settings
		/// </summary>
		/// <param name="key">Key identifier</param>
		/// <param name="value">Value to store</param>
		public void PutLong(String key, Int64 value) {
			if (String.IsNullOrEmpty(key)) key = "(null)";
			m_preferences.Values[key] = value;
		}


		/// <summary>
		/// Commit to permanent storage
		/// </summary>
		public void Commit() {
			// Writes the whole store, including changes made through any other editor on the same
			// SettingsWrapper.
			m_preferences.Save();
		}


		/// <summary>
		/// Remove value from settings
		/// </summary>
		/// <param name="key">Key to remove</param>
		public void Remove(String key) {
			// Uses the same "(null)" mapping as the Put methods so an empty key removes what they
			// stored.
			if (String.IsNullOrEmpty(key)) key = "(null)";
			m_preferences.Values.Remove(key);
		}
	}
}
