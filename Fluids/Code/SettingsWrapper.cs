using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;


namespace Fluids.Code {
	/// <summary>
	/// Access settings files
	/// </summary>
	public class SettingsWrapper {
		/// <summary>
		/// Directory to store settings
		/// </summary>
		private String m_targetDirectory;
		/// <summary>
		/// Cached values
		/// </summary>
		private Dictionary<String, Object> m_values;


		/// <summary>
		/// Restricts reading of the settings file to the types stored in it
		/// </summary>
		private sealed class SettingsBinder : SerializationBinder {
			/// <summary>
			/// Types allowed in the settings file
			/// </summary>
			private static readonly HashSet<Type> s_allowed = new HashSet<Type> {
				typeof(Dictionary<String, Object>),
				typeof(KeyValuePair<String, Object>),
				typeof(KeyValuePair<String, Object>[]),
				EqualityComparer<String>.Default.GetType(),
				typeof(String),
				typeof(Int32),
				typeof(Int64),
				typeof(Boolean),
				typeof(Single)
			};


			/// <summary>
			/// Resolve a type found in the settings file
			/// </summary>
			/// <param name="assemblyName">Assembly name</param>
			/// <param name="typeName">Type name</param>
			/// <returns>Allowed type</returns>
			public override Type BindToType(String assemblyName, String typeName) {
				// The type must resolve and be in the allowed set; anything else stops reading the
				// settings file.
				Type type = Type.GetType(typeName + ", " + assemblyName, false);
				if (type == null || !s_allowed.Contains(type)) {
					throw new SerializationException("Unexpected type in settings: " + typeName);
				}
				return type;
			}
		}


		/// <summary>
		/// Construction
		/// Load settings
		/// </summary>
		public SettingsWrapper() {
			String targetSaveDirectory = string.Empty;
			try {
				// The settings directory is the game folder under the user's documents, the same
				// place Program uses for logs.
				targetSaveDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + Path.DirectorySeparatorChar + Program.GameTitle;
				if (!HasWriteAccess(targetSaveDirectory)) {
					targetSaveDirectory = string.Empty;
				}
			} catch (Exception ex) {
				Console.WriteLine("Failed to create directory: " + ex);
				targetSaveDirectory = string.Empty;
			}
			if (string.IsNullOrEmpty(targetSaveDirectory)) {
				try {
					// The fallback is the Logs folder beside the working directory, shared with
					// the log files.
					targetSaveDirectory = Directory.GetCurrentDirectory() + Path.DirectorySeparatorChar + "Logs";
					if (!HasWriteAccess(targetSaveDirectory)) {
						targetSaveDirectory = string.Empty;
					}
				} catch (Exception ex) {
					Console.WriteLine("Failed to create directory: " + ex);
					targetSaveDirectory = string.Empty;
				}
			}
			if (string.IsNullOrEmpty(targetSaveDirectory) || !HasWriteAccess(targetSaveDirectory)) {
				Console.Error.WriteLine("Failed to create data directory");
				// Without a writable directory m_values stays null, so Values returns null and
				// Save does nothing.
				return;
			}
			m_targetDirectory = targetSaveDirectory + Path.DirectorySeparatorChar;
			m_values = new Dictionary<String,Object>();
			try {
				// OpenOrCreate makes an empty file on first run; the length check skips reading it
				// then.
				using(Stream stream = File.Open(m_targetDirectory + "settings.bin", FileMode.OpenOrCreate, FileAccess.ReadWrite)) {
					if (stream.Length > 0) {
						BinaryFormatter formatter = new BinaryFormatter();
						formatter.Binder = new SettingsBinder();
						Dictionary<String,Object> stored = (Dictionary<String,Object>)formatter.Deserialize(stream);
						// Values are copied into the dictionary built above, so a failed read
						// leaves an empty store rather than a partial one.
						foreach(KeyValuePair<String,Object> pair in stored) {
							m_values[pair.Key] = pair.Value;
						}
					}
				}
			} catch(Exception ex) {
				Console.Error.WriteLine("Error loading data: " + ex);
			}
		}


		/// <summary>
		/// Get settings
		/// </summary>
		public IDictionary<String, Object> Values {
			get { return m_values; }
		}


		/// <summary>
		/// Save settings
		/// </summary>
		public void Save() {
			if (String.IsNullOrEmpty(m_targetDirectory)) return;
			try {
				// OpenOrCreate does not truncate, so data shorter than the old file is written
				// over its start and any old tail bytes remain.
				using(Stream stream = File.Open(m_targetDirectory + "settings.bin", FileMode.OpenOrCreate, FileAccess.ReadWrite)) {
					BinaryFormatter formatter = new BinaryFormatter();
					formatter.Serialize(stream, m_values);
				}
			} catch(Exception ex) {
				Console.Error.WriteLine("Error loading data: " + ex);
			}
		}


		/// <summary>
		/// Test if directory can store data
		/// </summary>
		/// <param name="directory">Directory to test</param>
		/// <returns>True if data can be stored in directory</returns>
		public static Boolean HasWriteAccess(String directory) {
			// The test file is created inside the directory.
			String tempFile = Path.Combine(directory, ".dummy.tmp");
			try {
				// Creating the directory is part of the test; it may remain even when false is
				// returned.
				System.IO.Directory.CreateDirectory(directory);
				using(System.IO.File.Create(tempFile)) {}
				if(System.IO.File.Exists(tempFile)) {
					System.IO.File.Delete(tempFile);
					return true;
				}
			}
			catch {}
			// Any exception, including one from creating the directory, is reported as no write
			// access.
			return false;
		}
	}
}
