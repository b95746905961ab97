/*
 * Bridges an OpenTK game window and the Fluids game object, and stores player data through
 * ISharedPreferences. Main sets up Steam when it is present, reads the window size from the
 * command line and runs the window loop. The first resize builds the game from the locale and any
 * saved settings. After that, mouse, keyboard and gamepad events become OnTouch, OnZoom, OnKey and
 * OnSensor calls. Each frame that draws runs Save, which writes player data only when the player's
 * Version differs from the last loaded or saved one. It can then close the window or open a page,
 * when the game has asked for that through special data keys.
 */
namespace Fluids.Code {
	using System;
	using System.Collections.Generic;
	using System.Diagnostics;
	using System.IO;
	using OpenTK;
	using OpenTK.Graphics;

	/// <summary>
	/// The program that runs the core class
	/// </summary>
	class Program : GameWindow {
		/// <summary>
		/// Get current instance of game window
		/// </summary>
		public static Program Current;
		/// <summary>
		/// Game to use
		/// </summary>
		private Fluids.BusinessLogic.OpenGLGame m_game;
		/// <summary>
		/// Tracker for touch status
		/// </summary>
		private bool m_pressed;
		/// <summary>
		/// Version currently stored in settings
		/// </summary>
		private int m_playerVersion;
		/// <summary>
		/// Mouse wheel position
		/// </summary>
		private float m_wheel;
		/// <summary>
		/// Game title
		/// </summary>
		public static string GameTitle = "Fluids";
		/// <summary>
		/// Step amount for virtual sensor
		/// Must have 15 steps to reach max (15th step == 1.0f)
		/// </summary>
		private static float s_sensorStep = 2.0f/30.0f;
		/// <summary>
		/// X position of virtual sensor
		/// </summary>
		private float m_sensorX;
		/// <summary>
		/// Y position of virtual sensor
		/// </summary>
		private float m_sensorY;
		/// <summary>
		/// Last known state of gamepad
		/// </summary>
		private OpenTK.Input.GamePadState m_gamePad;
		/// <summary>
		/// Track if graphics need updated
		/// </summary>
		private bool m_update;
		/// <summary>
		/// Track if in fullscreen mode
		/// </summary>
		private bool m_fullScreen;
		/// <summary>
		/// Achievement manager
		/// </summary>
		private AchievementManager m_achievementManager;
		/// <summary>
		/// Track steam status
		/// </summary>
		private static bool s_steamInited;


		/// <summary>
		/// Construction
		/// </summary>
		/// <param name="width">Width of window</param>
		/// <param name="height">Height of window</param>
		/// <param name="fullScreen">True to start in fullscreen</param>
		public Program(int width, int height, bool fullScreen)
			: base(
				width,
				height,
				GraphicsMode.Default,
				GameTitle,
				(fullScreen) ?
					GameWindowFlags.Fullscreen : GameWindowFlags.Default
			) {
			// The input handlers need m_game, which is only built in OnResize. An event that
			// arrives before the first resize would reach a null game.
			m_fullScreen = fullScreen;
			m_update = false;
			// Sets the static Current, so the most recently built window is the one other code
			// reaches.
			Current = this;
			this.VSync = VSyncMode.On;
			this.WindowBorder = OpenTK.WindowBorder.Fixed;
			#region Verify data directory
			// Picks a writable log folder in order: first Personal/Fluids/Logs, then <current
			// directory>/Logs, and otherwise an empty string. HasWriteAccess creates the folder,
			// so a successful check leaves it in place.
			string targetLogDirectory = string.Empty;
			try {
				targetLogDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + Path.DirectorySeparatorChar + GameTitle;
				// The parent Fluids folder must pass the write test before the Logs subfolder is
				// tried. If either test fails, the search moves on to the current-directory
				// fallback.
				if (SettingsWrapper.HasWriteAccess(targetLogDirectory)) {
					targetLogDirectory = targetLogDirectory + Path.DirectorySeparatorChar + "Logs";
					if (!SettingsWrapper.HasWriteAccess(targetLogDirectory)) {
						targetLogDirectory = string.Empty;
					}
				} else {
					targetLogDirectory = string.Empty;
				}
			} catch (Exception ex) {
				Console.WriteLine("Failed to create directory: " + ex);
				targetLogDirectory = string.Empty;
			}
			if (string.IsNullOrEmpty(targetLogDirectory)) {
				try {
					targetLogDirectory = Directory.GetCurrentDirectory() + Path.DirectorySeparatorChar + "Logs";
					if (!SettingsWrapper.HasWriteAccess(targetLogDirectory)) {
						targetLogDirectory = string.Empty;
					}
				} catch (Exception ex) {
					Console.WriteLine("Failed to create directory: " + ex);
					targetLogDirectory = string.Empty;
				}
			}
			#endregion
			// Sound and music are switched on only if the sound system starts. DoLoad later
			// replaces both flags with the stored volatile_sound and volatile_music values.
			if (ElmeTro.Utility.GameSound.Init("sound", 1)) {
				ElmeTro.Utility.GameSound.SoundEnabled = true;
				ElmeTro.Utility.GameSound.MusicEnabled = true;
			}
			MouseDown += new EventHandler<OpenTK.Input.MouseButtonEventArgs>(HandleButtonDown);
			MouseUp += new EventHandler<OpenTK.Input.MouseButtonEventArgs>(HandleButtonUp);
			MouseMove += new EventHandler<OpenTK.Input.MouseMoveEventArgs>(HandleMove);
			MouseWheel += new EventHandler<OpenTK.Input.MouseWheelEventArgs>(HandleWheel);
			// Takes the wheel position at startup as the baseline. HandleWheel measures later
			// changes from this value.
			m_wheel = Mouse.WheelPrecise;
			KeyDown += new EventHandler<OpenTK.Input.KeyboardKeyEventArgs>(HandleKeyDown);
			KeyUp += new EventHandler<OpenTK.Input.KeyboardKeyEventArgs>(HandleKeyUp);
			KeyPress += new EventHandler<KeyPressEventArgs>(HandleKeyPress);
			// s_steamInited is static and is set in Main before this constructor runs, so the
			// achievement manager sees the real Steam state.
			m_achievementManager = new AchievementManager(s_steamInited);
		}


		/// <summary>
		/// Check if steam is active
		/// </summary>
		public static bool SteamInited {
			get { return s_steamInited; }
		}


		/// <summary>
		/// True if fullscreen mode is enabled
		/// </summary>
		public bool FullScreen {
			get { return m_fullScreen; }
		}


		/// <summary>
		/// Handle moving mouse
		/// </summary>
		/// <param name="sender">Ignored</param>
		/// <param name="e">Event arguments</param>
		private void HandleMove(object sender, OpenTK.Input.MouseMoveEventArgs e) {
			// Motion is forwarded only while the left button is held, which makes a drag act as a
			// continuous touch. The button index sent is always 0.
			if (m_pressed) {
				m_game.OnTouch(e.X, e.Y, true, false, 0);
			}
		}


		/// <summary>
		/// Handle mouse wheel changes
		/// </summary>
		/// <param name="sender">Ignored</param>
		/// <param name="e">Event arguments</param>
		private void HandleWheel(object sender, OpenTK.Input.MouseWheelEventArgs e) {
			// m_wheel moves only when a zoom fires, so small steps add up. For example, with a
			// baseline of 0, a reading of 0.6 does nothing and a later reading of 1.2 zooms by
			// 1.2.
			float delta = e.ValuePrecise - m_wheel;
			if (Math.Abs(delta) > 1f) {
				m_game.OnZoom(e.X, e.Y, delta);
				m_wheel = e.ValuePrecise;
			}
		}


		/// <summary>
		/// Handle mouse button release
		/// </summary>
		/// <param name="sender">Ignored</param>
		/// <param name="e">Event arguments</param>
		private void HandleButtonUp(object sender, OpenTK.Input.MouseButtonEventArgs e) {
			// Only the left button clears m_pressed. Releases of every button are still forwarded,
			// with the button's enum value as the last argument.
			if (e.Button == OpenTK.Input.MouseButton.Left) m_pressed = false;
			m_game.OnTouch(e.X, e.Y, false, true, (int)e.Button);
		}


		/// <summary>
		/// Handle mouse button press
		/// </summary>
		/// <param name="sender">Ignored</param>
		/// <param name="e">Event arguments</param>
		private void HandleButtonDown(object sender, OpenTK.Input.MouseButtonEventArgs e) {
			if (e.Button == OpenTK.Input.MouseButton.Left) m_pressed = true;
			m_game.OnTouch(e.X, e.Y, true, false, (int)e.Button);
		}


		/// <summary>
		/// Handle window closing
		/// </summary>
		/// <param name="e">Event arguments</param>
		protected override void OnClosing(System.ComponentModel.CancelEventArgs e) {
			// Shutdown runs in this order: textures, then sound, then Steam only if it started,
			// and finally the base close handling.
			ElmeTro.OpenGL.TextureManager.Clear();
			ElmeTro.Utility.GameSound.Deinit();
			if (s_steamInited) {
				Steamworks.SteamAPI.Shutdown();
			}
			base.OnClosing(e);
		}


		/// <summary>
		/// Handle load event
		/// </summary>
		/// <param name="e">Event arguments</param>
		protected override void OnLoad(EventArgs e) {
			base.OnLoad(e);
		}


		/// <summary>
		/// Handle resize event
		/// </summary>
		/// <param name="e">Event arguments</param>
		protected override void OnResize(EventArgs e) {
			// Makes this window's GL context current before GL.Init is given the new size. Every
			// resize runs GL.Init again.
			MakeCurrent();
			base.OnResize(e);
			ElmeTro.OpenGL.GL.Init (this.Width, this.Height);
			// The game, textures and player are built only once, on the first resize. Later
			// resizes only run GL.Init again.
			if (m_game == null) {
				ElmeTro.OpenGL.TextureManager.Init("assets");
				Fluids.BusinessLogic.PlayerBase player = new Fluids.BusinessLogic.PlayerBase();
				string lang;
				try {
					// Begins with the first two letters of the UI culture, in lower case. The
					// invariant culture has an empty Name, so Substring throws and the catch falls
					// back to "en".
					lang = System.Threading.Thread.CurrentThread.CurrentUICulture.Name.Substring(0,2).ToLower();
					if (SteamInited) {
						lang = Steamworks.SteamApps.GetCurrentGameLanguage().ToLower();
						ElmeTro.Utility.LogConsole.WriteLine(ElmeTro.Utility.LogLevel.Information, "Steam language is " + lang);
						// Steam returns full language names. A few are mapped by hand, and any
						// other name keeps its first two letters, so "french" becomes "fr" and
						// "koreana" becomes "ko".
						if (lang.Length > 2) {
							switch(lang) {
							case "german" :
								lang = "de";
								break;
							case "spanish" :
								lang = "es";
								break;
							case "portuguese" :
								lang = "pt";
								break;
							case "dutch" :
								lang = "nl";
								break;
							case "chinese" :
							case "schinese" :
								lang = "zh";
								break;
							case "koreana" :
								lang = "ko";
								break;
							default :
								lang = lang.Substring(0,2);
								break;
							}
						}
					}
				}
				catch (Exception ex) {
					lang = "en";
					Console.WriteLine("Error getting locale: " + ex);
				}
				// Turns the two-letter code into a regional tag. For example, "pt" becomes
				// "pt-br", while "de" matches no case and stays "en-us".
				String ext = "en-us";
				switch(lang) {
				case "ru" :
					ext = "ru-ru";
					break;
				case "pt" :
					ext = "pt-br";
					break;
				case "uk" :
				case "ua" :
					ext = "ua-uk";
					break;
				}
				// Sets the system_ entries before DoLoad, so a stored key with the same name would
				// replace them. Save never writes keys that start with system_, so its own output
				// cannot do that.
				player.Data["system_lang"] = lang;
				player.Data["system_lang_ext"] = ext;
				player.Data["system_purchases"] = false;
				player.Data["system_restore"] = false;
				player.Data["system_exit"] = true;
				player.Data["system_small_screen"] = false;
				player.Data["system_sensor"] = true;
				m_game = new Fluids.BusinessLogic.OpenGLGame(player);
				m_game.OnAchievement += new Fluids.BusinessLogic.OpenGLGame.AchievementDelegate(HandleAchievement);
				// Loads stored data into the player after the game has been built around that same
				// player object.
				DoLoad(player);
			}
		}


		/// <summary>
		/// Handle game requesting achievement
		/// </summary>
		/// <param name="id">ID of achievement</param>
		/// <param name="level">Achievement level</param>
		private void HandleAchievement(string id, int level) {
			m_achievementManager.RecordAchievement(id, level);
		}


		/// <summary>
		/// Tick update frame
		/// </summary>
		/// <param name="e">Event arguments</param>
		protected override void OnUpdateFrame(FrameEventArgs e) {
			base.OnUpdateFrame(e);
			// Alt+F4 is checked by polling every update, and it closes the window.
			if (Keyboard[OpenTK.Input.Key.F4]) {
				if (Keyboard[OpenTK.Input.Key.AltLeft] || Keyboard[OpenTK.Input.Key.AltRight]) {
					Close();
				}
			}
			byte aLeft = 0;
			byte aRight = 0;
			byte aUp = 0;
			byte aDown = 0;
			// Gamepad 0 is polled each update. Its current state is compared with m_gamePad, the
			// state saved at the end of the previous poll, to find changes.
			if (OpenTK.Input.GamePad.GetState(0).IsConnected) {
				OpenTK.Input.GamePadState gamePad = OpenTK.Input.GamePad.GetState(0);
				// A direction counts as active when the D-pad shows it, or when either thumbstick
				// is past 0.5 along that axis.
				aLeft = (byte)((gamePad.DPad.IsLeft || gamePad.ThumbSticks.Left.X < -0.5f || gamePad.ThumbSticks.Right.X < -0.5f) ? 1 : 0);
				aRight = (byte)((gamePad.DPad.IsRight || gamePad.ThumbSticks.Left.X > 0.5f || gamePad.ThumbSticks.Right.X > 0.5f) ? 1 : 0);
				aUp = (byte)((gamePad.DPad.IsUp || gamePad.ThumbSticks.Left.Y > 0.5f || gamePad.ThumbSticks.Right.Y > 0.5f) ? 1 : 0);
				aDown = (byte)((gamePad.DPad.IsDown || gamePad.ThumbSticks.Left.Y < -0.5f || gamePad.ThumbSticks.Right.Y < -0.5f) ? 1 : 0);
				bool aBack = (gamePad.Buttons.Back == OpenTK.Input.ButtonState.Pressed || gamePad.Buttons.B == OpenTK.Input.ButtonState.Pressed);
				bool aSkip = (gamePad.Buttons.Start == OpenTK.Input.ButtonState.Pressed || gamePad.Buttons.A == OpenTK.Input.ButtonState.Pressed);
				byte lLeft = (byte)((m_gamePad.DPad.IsLeft || m_gamePad.ThumbSticks.Left.X < -0.5f || m_gamePad.ThumbSticks.Right.X < -0.5f) ? 1 : 0);
				byte lRight = (byte)((m_gamePad.DPad.IsRight || m_gamePad.ThumbSticks.Left.X > 0.5f || m_gamePad.ThumbSticks.Right.X > 0.5f) ? 1 : 0);
				byte lUp = (byte)((m_gamePad.DPad.IsUp || m_gamePad.ThumbSticks.Left.Y > 0.5f || m_gamePad.ThumbSticks.Right.Y > 0.5f) ? 1 : 0);
				byte lDown = (byte)((m_gamePad.DPad.IsDown || m_gamePad.ThumbSticks.Left.Y < -0.5f || m_gamePad.ThumbSticks.Right.Y < -0.5f) ? 1 : 0);
				bool lBack = (m_gamePad.Buttons.Back == OpenTK.Input.ButtonState.Pressed || m_gamePad.Buttons.B == OpenTK.Input.ButtonState.Pressed);
				bool lSkip = (m_gamePad.Buttons.Start == OpenTK.Input.ButtonState.Pressed || m_gamePad.Buttons.A == OpenTK.Input.ButtonState.Pressed);
				// Each direction whose active flag has changed since the last poll sends OnKey
				// with the previous state's flag as the second argument.
				if (aLeft != lLeft) {
					m_game.OnKey((int)ElmeTro.UI.SpecialKey.Left, lLeft == 1, '\0');
				}
				if (aRight != lRight) {
					m_game.OnKey((int)ElmeTro.UI.SpecialKey.Right, lRight == 1, '\0');
				}
				if (aUp != lUp) {
					m_game.OnKey((int)ElmeTro.UI.SpecialKey.Up, lUp == 1, '\0');
				}
				if (aDown != lDown) {
					m_game.OnKey((int)ElmeTro.UI.SpecialKey.Down, lDown == 1, '\0');
				}
				if (aSkip != lSkip) {
					m_game.OnKey((int)ElmeTro.UI.SpecialKey.Enter, lSkip, '\0');
				}
				// Back is sent only on the poll where the saved state had Back or B pressed and
				// the current state does not.
				if (aBack != lBack && lBack) {
					m_game.OnKey((int)ElmeTro.UI.SpecialKey.BackButton, lBack, '\0');
				}
				// Stores this poll's state so the next update can detect changes against it.
				m_gamePad = gamePad;
			}
			float sMax = 4.0f;
			// Left (A, the Left arrow or the gamepad) raises X and right lowers it. With neither
			// held, the value halves each update, so 1.0 falls to 0.5 and then 0.25, approaching
			// zero.
			if (Keyboard[OpenTK.Input.Key.A] || Keyboard[OpenTK.Input.Key.Left] || aLeft > 0) {
				m_sensorX = MathHelper.Clamp(m_sensorX + s_sensorStep, -1f, 1f);
			} else if (Keyboard[OpenTK.Input.Key.D] || Keyboard[OpenTK.Input.Key.Right] || aRight > 0) {
				m_sensorX = MathHelper.Clamp(m_sensorX - s_sensorStep, -1f, 1f);
			} else {
				m_sensorX = m_sensorX / 2f;
			}
			if (Keyboard[OpenTK.Input.Key.W] || Keyboard[OpenTK.Input.Key.Up] || aUp > 0) {
				m_sensorY = MathHelper.Clamp(m_sensorY + s_sensorStep, -1f, 1f);
			} else if (Keyboard[OpenTK.Input.Key.S] || Keyboard[OpenTK.Input.Key.Down] || aDown > 0) {
				m_sensorY = MathHelper.Clamp(m_sensorY - s_sensorStep, -1f, 1f);
			} else {
				m_sensorY = m_sensorY / 2f;
			}
			// Holding Shift lowers the scale from 4 to 2. As each axis is clamped to ±1, OnSensor
			// gets at most ±4, or ±2 with Shift.
			if (Keyboard[OpenTK.Input.Key.LShift] || Keyboard[OpenTK.Input.Key.RShift]) {
				sMax = 2f;
			}
			m_game.OnSensor(m_sensorX * sMax, m_sensorY * sMax, 0f);
			if (s_steamInited) {
				// Steam callbacks are pumped once per update, and only when Steam started.
				Steamworks.SteamAPI.RunCallbacks();
			}
		}


		/// <summary>
		/// Handle keyboard key release
		/// </summary>
		/// <param name="e">Key</param>
		/// <param name="sender">Ignored</param>
		void HandleKeyUp(object sender, OpenTK.Input.KeyboardKeyEventArgs e) {
			// Key releases pass true as the second OnKey argument, while HandleKeyDown passes
			// false for presses. Escape appears only here, so only its release is forwarded.
			switch (e.Key) {
			case OpenTK.Input.Key.Left :
				m_game.OnKey((int)ElmeTro.UI.SpecialKey.Left, true, '\0');
				break;
			case OpenTK.Input.Key.Right :
				m_game.OnKey((int)ElmeTro.UI.SpecialKey.Right, true, '\0');
				break;
			case OpenTK.Input.Key.Up :
				m_game.OnKey((int)ElmeTro.UI.SpecialKey.Up, true, '\0');
				break;
			case OpenTK.Input.Key.Down :
				m_game.OnKey((int)ElmeTro.UI.SpecialKey.Down, true, '\0');
				break;
			case OpenTK.Input.Key.Escape :
				m_game.OnKey((int)ElmeTro.UI.SpecialKey.Escape, true, '\0');
				break;
			case OpenTK.Input.Key.Enter :
				m_game.OnKey((int)ElmeTro.UI.SpecialKey.Enter, true, '\n');
				break;
			case OpenTK.Input.Key.Space :
				m_game.OnKey((int)ElmeTro.UI.SpecialKey.Space, true, ' ');
				break;
			case OpenTK.Input.Key.BackSpace :
				m_game.OnKey((int)ElmeTro.UI.SpecialKey.Backspace, true, '\0');
				break;
			case OpenTK.Input.Key.W :
				m_game.OnKey((int)ElmeTro.UI.SpecialKey.W, true, 'w');
				break;
			case OpenTK.Input.Key.A :
				m_game.OnKey((int)ElmeTro.UI.SpecialKey.A, true, 'a');
				break;
			case OpenTK.Input.Key.S :
				m_game.OnKey((int)ElmeTro.UI.SpecialKey.S, true, 's');
				break;
			case OpenTK.Input.Key.D :
				m_game.OnKey((int)ElmeTro.UI.SpecialKey.D, true, 'd');
				break;
			case OpenTK.Input.Key.Plus :
				m_game.OnKey((int)ElmeTro.UI.SpecialKey.Plus, true, '+');
				break;
			case OpenTK.Input.Key.Minus :
				m_game.OnKey((int)ElmeTro.UI.SpecialKey.Minus, true, '-');
				break;
			}
		}


		/// <summary>
		/// Handle keyboard key press
		/// </summary>
		/// <param name="e">Key</param>
		/// <param name="sender">Ignored</param>
		void HandleKeyDown(object sender, OpenTK.Input.KeyboardKeyEventArgs e) {
			switch (e.Key) {
			case OpenTK.Input.Key.Left :
				m_game.OnKey((int)ElmeTro.UI.SpecialKey.Left, false, '\0');
				break;
			case OpenTK.Input.Key.Right :
				m_game.OnKey((int)ElmeTro.UI.SpecialKey.Right, false, '\0');
				break;
			case OpenTK.Input.Key.Up :
				m_game.OnKey((int)ElmeTro.UI.SpecialKey.Up, false, '\0');
				break;
			case OpenTK.Input.Key.Down :
				m_game.OnKey((int)ElmeTro.UI.SpecialKey.Down, false, '\0');
				break;
			case OpenTK.Input.Key.Space :
				m_game.OnKey((int)ElmeTro.UI.SpecialKey.Space, false, ' ');
				break;
			case OpenTK.Input.Key.Enter :
				m_game.OnKey((int)ElmeTro.UI.SpecialKey.Enter, false, '\n');
				break;
			case OpenTK.Input.Key.BackSpace :
				m_game.OnKey((int)ElmeTro.UI.SpecialKey.Backspace, false, '\0');
				break;
			case OpenTK.Input.Key.W :
				m_game.OnKey((int)ElmeTro.UI.SpecialKey.W, false, 'w');
				break;
			case OpenTK.Input.Key.A :
				m_game.OnKey((int)ElmeTro.UI.SpecialKey.A, false, 'a');
				break;
			case OpenTK.Input.Key.S :
				m_game.OnKey((int)ElmeTro.UI.SpecialKey.S, false, 's');
				break;
			case OpenTK.Input.Key.D :
				m_game.OnKey((int)ElmeTro.UI.SpecialKey.D, false, 'd');
				break;
			case OpenTK.Input.Key.Plus :
				m_game.OnKey((int)ElmeTro.UI.SpecialKey.Plus, false, '+');
				break;
			case OpenTK.Input.Key.Minus :
				m_game.OnKey((int)ElmeTro.UI.SpecialKey.Minus, false, '-');
				break;
			}
		}


		/// <summary>
		/// Handle keyboard key press
		/// </summary>
		/// <param name="e">Key</param>
		/// <param name="sender">Ignored</param>
		void HandleKeyPress(object sender, KeyPressEventArgs e) {
			// Every typed character is forwarded as a Character key with its char. This comes in
			// addition to the KeyDown and KeyUp calls for the same key.
			m_game.OnKey((int)ElmeTro.UI.SpecialKey.Character, true, e.KeyChar);
		}


		/// <summary>
		/// Handle render frame
		/// </summary>
		/// <param name="e">Event arguments</param>
		protected override void OnRenderFrame(FrameEventArgs e) {
			base.OnRenderFrame(e);
			ElmeTro.OpenGL.GL gl = ElmeTro.OpenGL.GL.Instance;
			// Nothing is drawn before the game exists. The buffers are swapped only when OnDraw
			// returns true or m_update is set, so a frame that draws nothing shows no new image.
			if (m_game != null) {
				gl.ClearColor();
				gl.glClear(ElmeTro.OpenGL.GL.GL_COLOR_BUFFER_BIT | ElmeTro.OpenGL.GL.GL_DEPTH_BUFFER_BIT);
				if (m_game.OnDraw(null) || m_update) {
					// Save runs on every frame that is shown, but it returns early unless the
					// player's Version has changed.
					Save();
					SwapBuffers();
				}
			}
			// Gives up the thread for a short time after each render.
			System.Threading.Thread.Sleep(1);
		}


		/// <summary>
		/// Read player settings
		/// </summary>
		/// <param name="player">Player</param>
		private void DoLoad(Fluids.BusinessLogic.PlayerBase player) {
			Console.WriteLine("Loading player data");
			// A new ISharedPreferences loads settings.bin again. It is built with setDefaults
			// false, so the GetBoolean calls below do not write their defaults into the settings.
			ISharedPreferences preferences = new ISharedPreferences();
			System.Collections.Generic.IDictionary<string, object> data = preferences.GetAll();
			Console.WriteLine("Got {0} items", data.Count);
			foreach (System.Collections.Generic.KeyValuePair<string, object> pair in data) {
				player.Data[pair.Key] = pair.Value;
			}
			// The version is recorded after copying the stored data, so Save only writes once the
			// game changes Version after this point.
			m_playerVersion = player.Version;
			bool volatileSound, volatileMusic;
			volatileSound = preferences.GetBoolean("volatile_sound", true);
			volatileMusic = preferences.GetBoolean("volatile_music", true);
			ElmeTro.Utility.GameSound.MusicEnabled = volatileMusic;
			ElmeTro.Utility.GameSound.SoundEnabled = volatileSound;
		}


		/// <summary>
		/// Save player settings
		/// </summary>
		public void Save() {
			// A missing game or empty player data skips saving, as does an unchanged Version.
			if (m_game == null || m_game.Player.Data.Count <= 0) {
				return;
			}
			if (m_playerVersion == m_game.Player.Version) {
				return;
			}
			Console.WriteLine("Saving player data, old version {0}, new version {1}", m_playerVersion, m_game.Player.Version);
			// goto_facebook and exit are request flags. They are taken out before writing so they
			// are never stored, and they are acted on only after Commit.
			bool fb = m_game.Player.Data.ContainsKey("goto_facebook");
			if (fb) {
				m_game.Player.Data.Remove("goto_facebook");
			}
			bool exit = m_game.Player.Data.ContainsKey("exit");
			if (exit) {
				m_game.Player.Data.Remove("exit");
			}
			// The new version is recorded before writing. If the write fails, SettingsWrapper
			// reports the error and this state is not saved again until Version changes.
			m_playerVersion = m_game.Player.Version;
			ISharedPreferences preferences = new ISharedPreferences();
			ISharedPreferencesEditor editor = preferences.Edit();
			foreach (System.Collections.Generic.KeyValuePair<string, object> pair in m_game.Player.Data) {
				if (!pair.Key.StartsWith("system_")) {
					// Only int, long and bool keep their type. Every other value is stored as its
					// ToString text, floats included, so they come back from the file as strings.
					if (pair.Value.GetType() == typeof(int)) {
						editor.PutInt(pair.Key, (int)pair.Value);
					} else if (pair.Value.GetType() == typeof(long)) {
						editor.PutLong(pair.Key, (long)pair.Value);
					} else if (pair.Value.GetType() == typeof(bool)) {
						editor.PutBoolean(pair.Key, (bool)pair.Value);
					} else {
						editor.PutString(pair.Key, pair.Value.ToString());
					}
				}
			}
			// Stored keys that the player no longer has are deleted, so the saved file matches the
			// player data apart from the skipped system_ keys.
			foreach (System.Collections.Generic.KeyValuePair<string, object> pair in preferences.GetAll()) {
				if (!m_game.Player.Data.ContainsKey(pair.Key)) {
					editor.Remove(pair.Key);
				}
			}
			editor.Commit();
			if (exit) {
				// Closing comes after Commit, so an exit request still saves the data first.
				Close();
			}
			if (fb) {
				Process.Start("https://social.example/puzzlegame");
			}
		}


		/// <summary>
		/// Entry point
		/// </summary>
		/// <param name="args">Command line arguments</param>
		[STAThread]
		public static void Main(string[] args) {
			#region Steam overhead
			try {
				// Steam is started only when its library check passes. If RestartAppIfNecessary
				// returns true, Main returns straight away and this process exits.
				if (Steamworks.DllCheck.Test()) {
					if (Steamworks.SteamAPI.RestartAppIfNecessary((Steamworks.AppId_t)0u)) return;
					s_steamInited = Steamworks.SteamAPI.Init();
					if (!s_steamInited) {
						Console.WriteLine("Steam not found, running without achievements");
					}
				}
			} catch (Exception ex) {
				Console.WriteLine("Steam init exception: "+ex);
			}
			if(!s_steamInited) { Console.WriteLine("Steam not found, running without achievements"); }
			#endregion
			Console.WriteLine("Starting app");
			// With fewer than two arguments, the window is created full screen at a size of 1 by
			// 1. Any parse error gives an 800 by 600 window instead, even if the width and height
			// had parsed.
			int width=1, height=1;
			bool full = true;
			if (args.Length >= 2) {
				try {
					width = int.Parse(args[0]);
					height = int.Parse(args[1]);
					if (args.Length >= 3) {
						full = bool.Parse(args[2]);
					}
				} catch {
					width = 800;
					height = 600;
					full=false;
				}
			}
			using (Program p = new Program(width, height, full)) {
				// Runs 60 updates per second. A render rate of 0 in OpenTK means frames are not
				// capped by the loop, though VSync is on.
				p.Run(60.0, 0.0);
			}
		}
	}
}
