/*
 * Runs the platform-independent core of the Fluids game: an abstract controller that a platform
 * subclass completes with drawing, sprite, font, sound-free purchase and achievement hooks, plus
 * the player model it reads and writes. The constructor sizes buttons, loads the XML content and
 * registers sprite atlases, animations and fonts. Each draw call runs Update, which fires expired
 * delayed actions and builds the screens on the first pass. Touch, zoom and key input go to the
 * topmost window. SwitchScreen keeps a stack of screens in step with their enter and leave
 * animations. PlayerBase holds the key/value save data, level history and the energy timer that
 * LoadPreferences and SavePreferences convert to and from strings.
 */
namespace Fluids.BusinessLogic
{
   using System;
   using System.Collections.Generic;
   using System.IO;
   using Fluids.Content;
   using ElmeTro.OpenGL;
   using ElmeTro.UI;
   using ElmeTro.Utility;


   /// <summary>
   /// Subclasses supply the screen size and all rendering and registration primitives. The base
   /// constructor already calls ScreenWidth, ScreenHeight and the Register methods, so those
   /// overrides run before the subclass constructor body and must not depend on fields that body
   /// sets.
   /// </summary>
   public abstract class GameController : IGameUI, IAppController, IWindowController
   {
      private bool                     m_paused                = false;
      private readonly PlayerBase      m_player;
      private int                      m_topPadding            = 0;
      private int                      m_bottomPadding         = 0;
      private float                    m_sensorX;
      private float                    m_sensorY;
      private float                    m_sensorZ;
      private float                    m_buttonScale;

      private Screens.GameScreen       m_gameScreen;
      private Screens.StageSelectScreen m_stageSelectScreen;
      private Screens.LevelSelectScreen m_levelSelectScreen;
      private Screens.MarketScreen      m_marketScreen;
      private ContentManager           m_contentManager;
      private ResourceLoader           m_resourceLoader;
      /// <summary>
      /// The stack of navigation screens; its bottom entry is the stage select screen pushed by
      /// Init, and CurrentScreen is its top.
      /// </summary>
      private Stack<IAppScreen>        m_views;
      
      /// <summary>
      /// Actions queued by AddAction; Update runs each one once it reports expired and then drops
      /// it.
      /// </summary>
      private readonly List<ActionBase> m_delayedActions       = new List<ActionBase>();
      private readonly WindowObjectArray m_windows             = new WindowObjectArray(10);
      
      public abstract int ScreenWidth { get; }
      public abstract int ScreenHeight { get; }
      public abstract float ScreenScale { get; }
      public abstract void DrawBlackout(float alpha);
      public abstract void SetClipRect(int x, int y, int width, int height);
      public abstract void MakePurchase(string id, Action<bool> callback);
      public abstract void RecordAchievement(string id, int level);
      public abstract SpriteBase CreateSprite(string id, Vector2 position);
      
      public abstract void RegisterSpriteSubdivision(
         string id,
         int sourceAnimationId,
         int sourceFrame,
         int animationId,
         int width,
         int height);

      public abstract void RegisterSpriteTemplate(
         string id,
         float scale,
         float collisionX,
         float collisionY,
         int detail);

      public abstract void RegisterSpriteAnimation(
         string id,
         int animationId,
         string resourceId,
         string binResourceId,
         int frames,
         float speed,
         float pivotX,
         float pivotY);

      public abstract void RegisterFramedAnimation(
         string id,
         int animationId,
         string resourceId,
         string binResourceId,
         float speed,
         float pivotX,
         float pivotY,
         params string[] frameNames);

      public abstract void RegisterSpriteAtlas(
         string resourceId,
         int flags);

      public abstract void RegisterDynamicAnimation(
         string id,
         int animationId,
         int width,
         int height);

      public abstract void UpdateDynamicSprite(
         string id,
         byte[] data);

      public abstract void LoadSpriteData(string id);
      
      public abstract void ReleaseSpriteData(string id);
      
      public abstract void Splash(long color, int time);

      public abstract Font GetFont(string id);
      
      public abstract void RegisterFont(string id, string resourceId, int spacing);
      
      public abstract INativeButton CreateNativeButton(Vector2 position, Vector2 size, string style);

      public GameController(PlayerBase player)
      {
         m_player = player;
         m_paused = false;
         
         // Scales buttons by the screen diagonal relative to 2560 pixels. For example, 1080x1920
         // has a diagonal of about 2202.9, which gives about 0.86.
         float btnScale = (float) (Math.Sqrt(ScreenWidth * ScreenWidth + ScreenHeight * ScreenHeight) / Math.Sqrt(2560 * 2560));
         
         // Small screens get 30% larger buttons: 0.86 becomes about 1.12.
         if (IsSmallScreen)
         {
            btnScale *= 1.3f;
         }
         
         m_buttonScale = btnScale;

         // InitController rescales m_buttonScale again, so ButtonScale only holds its final value
         // once the constructor returns.
         InitController();
      }
      

      public WindowObjectArray Windows
      {
         get
         {
            return m_windows;
         }
      }
      
      public bool IsSmallScreen
      {
         get
         {
            // False when the key is absent; a value stored under it that is not a bool makes the
            // cast throw.
            return Player.Data.ContainsKey("system_small_screen") && (bool) Player.Data["system_small_screen"];
         }
      }

      public float ButtonScale
      {
         get
         {
            return m_buttonScale;
         }
      }

      public PlayerBase Player
      {
         get
         {
            return m_player;
         }
      }
      
      public int TopPadding
      {
         get
         {
            return m_topPadding;
         }
         set
         {
            m_topPadding = value;
         }
      }
      
      public int BottomPadding
      {
         get
         {
            return m_bottomPadding;
         }
         set
         {
            m_bottomPadding = value;
         }
      }

      public float SensorX
      {
         get
         {
            return m_sensorX;
         }
      }

      public float SensorY
      {
         get
         {
            return m_sensorY;
         }
      }

      public float SensorZ
      {
         get
         {
            return m_sensorZ;
         }
      }

      /// <summary>
      /// Portrait only, except while the game screen is on top of the screen stack.
      /// </summary>
      public ScreenRotation AllowedRotation
      {
         get
         {
            return InternalAllowedRotation;
         }
      }
      

      ///<summary>
      /// Adds an action to be called after some time
      ///</summary>
      ///<param name="action"></param>
      public void AddAction(ActionBase action)
      {
         m_delayedActions.Add(action);
      }


      ///<summary>
      /// Updates game state.
      ///</summary>
      ///<returns>True if the screen should be rendered, false otherwise</returns>
      private      
      bool Update()
      {
         // While paused, no time update, initialization or delayed action runs.
         if (m_paused)
         {
            return false;
         }
         
         GameTime.UpdateNow();
         
         // The screens are built lazily on the first update, and again whenever the window list
         // has become empty.
         if (Windows.Count == 0)
         {
            Init();
         }
         
         // After Init, so that the energy timer runs from the loaded replenish time.
         InternalUpdate();
         
         // Removal indices are collected so the list is not changed while it is being walked.
         // Count is read on every pass, so actions that Run adds through AddAction are checked in
         // the same loop.
         List<int> toRemove = null;
         for (int i = 0; i < m_delayedActions.Count; ++i)
         {
            ActionBase action = m_delayedActions[i];
            if (action.IsExpired())
            {
               action.Run(this);
               
               if (toRemove == null)
               {
                  toRemove = new List<int>();
               }
               
               // Each stored index is reduced by the number of removals queued before it, because
               // every earlier RemoveAt shifts the later items down. For example, expired items at
               // 1 and 3 are stored as 1 and 2. Removing index 1 and then index 2 takes out the
               // original items 1 and 3.
               toRemove.Add(i - toRemove.Count);
            }
         }
         
         if (toRemove != null)
         {
            foreach (int index in toRemove)
            {
               m_delayedActions.RemoveAt(index);
            }
         }


         // Passes on the window list's answer on whether a redraw is needed.
         return Windows.Update();
      }


      public virtual bool OnDraw(object canvas)
      {
         // The result of Update is not used: windows are drawn and true is returned on every call,
         // whether paused or not.
         if (!Update())
         {
         }

         Windows.Draw(canvas);
         
         InternalDraw(canvas);
         
         return true;
      }


      public bool OnZoom(float x, float y, float value)
      {
         // Offers the zoom to windows from the topmost down. The search stops at the first window
         // whose sprite contains the point, even if that window declined the zoom.
         for (int i = Windows.Count - 1; i >= 0; --i)
         {
            if (Windows[i].Zoom(x, y, value))
            {
               return true;
            }
            
            if (Windows[i].Sprite.HitTest(x, y))
            {
               break;
            }
         }               
         return false;
      }
      

      /// <summary>
      /// Only the topmost window is considered, because the loop body returns on its first pass.
      /// With any window open the touch counts as handled. With none open it returns false.
      /// </summary>
      public bool OnTouch(float x, float y, bool press, bool unpress, int pointer)
      {
         for (int i = Windows.Count - 1; i >= 0; --i)
         {
            if (Windows[i].Touch(x, y, press, unpress, pointer))
            {
               return true;
            }
            
            // If the topmost window declines the touch and is modal, it is closed. The cast
            // requires every entry in the list to be a Window.
            if (((Window) Windows[i]).Modal)
            {
               Windows[i].Remove();
            }
            
            return true;
         }
         
         return false;
      }


      /// <summary>
      /// As with touch, only the topmost window sees the key, and the key is reported as handled
      /// whenever any window exists.
      /// </summary>
      public bool OnKey(int code, bool up, char character)
      {
         SpecialKey key = (SpecialKey) code;
         for (int i = Windows.Count - 1; i >= 0; --i)
         {
            if (Windows[i].Key(key, up, character))
            {
               return true;
            }
            
            return true;
         }
         
         return false;
      }

      


      ///<summary>
      /// Updates accelerometer state.
      /// DO NOT MODIFY THIS FUNCION!
      ///</summary>
      public void OnSensor(float sensorX, float sensorY, float sensorZ)
      {
         m_sensorX = sensorX;
         m_sensorY = sensorY;
         m_sensorZ = sensorZ;
      }



      ///<summary>
      /// Prints debug messages.
      /// DO NOT MODIFY THIS FUNCION!
      ///</summary>
      public void LogMessage(string message)
      {
         Console.Out.WriteLine(message);
      }
      


      ///<summary>
      /// Prints error messages.
      /// DO NOT MODIFY THIS FUNCION!
      ///</summary>
      public void LogError(string error)
      {
         Console.Error.WriteLine(error);
      }
      
      public ContentManager ContentManager
      {
         get
         {
            return m_contentManager;
         }
      }

      public ResourceLoader ResourceLoader
      {
         get
         {
            return m_resourceLoader;
         }
      }
      
      /// <summary>
      /// Null only while the stack is empty, which is between construction and the first Init.
      /// </summary>
      public IAppScreen CurrentScreen
      {
         get
         {
            return m_views.Count > 0 ? m_views.Peek() : null;
         }
      }
  

      private void InitController()
      {
         // Snaps the scale down to a multiple of 0.05 at 70% of its size. For example, 0.86 times
         // 14 is 12.05, which truncates to 12, and 12 / 20 gives 0.6. A small screen's 1.12
         // becomes 15 / 20 = 0.75.
         m_buttonScale = (int) (14 * m_buttonScale) / 20.0f;

         m_views = new Stack<IAppScreen>();
         
         m_contentManager = new ContentManager(this);
         
         // Needs "system_lang" in the player data before construction. The loader's "Locale"
         // string then selects the localized XML folder below.
         m_resourceLoader = new ResourceLoader(m_player.Data["system_lang"].ToString());
      
         m_contentManager.ParseXml(ReadFile(TextureManager.GetAssetStream("assets/xml/objects.xml")));
         m_contentManager.ParseXml(ReadFile(TextureManager.GetAssetStream("assets/xml/effects.xml")));
         m_contentManager.ParseXml(ReadFile(TextureManager.GetAssetStream("assets/xml/levels.xml")));
         m_contentManager.ParseXml(ReadFile(TextureManager.GetAssetStream("assets/xml/scenes.xml")));
         
         // Purchases and tutorials come from the locale subfolder; the other content XML is shared
         // by every language.
         m_contentManager.ParseXml(ReadFile(TextureManager.GetAssetStream("assets/xml/" + m_resourceLoader.GetString("Locale") + "/purchases.xml")));
         m_contentManager.ParseXml(ReadFile(TextureManager.GetAssetStream("assets/xml/" + m_resourceLoader.GetString("Locale") + "/tutorials.xml")));

         RegisterSpriteAtlas("fluids_field", 0);
         RegisterSpriteAtlas("fluids_runes", 0);
         RegisterSpriteAtlas("fluids_ui", 0);
         RegisterSpriteAtlas("scene", 0);
         RegisterSpriteAtlas("stages_ui", 0);
         RegisterSpriteAtlas("window", 0);
         RegisterSpriteAtlas("stage_1_back", 0);
         RegisterSpriteAtlas("stage_2_back", 0);
         RegisterSpriteAtlas("stage_3_back", 0);
         RegisterSpriteAtlas("stage_4_back", 0);
         RegisterSpriteAtlas("stage_5_back", 0);
         RegisterSpriteAtlas("purchases", 0);
         
         RegisterSpriteTemplate("metaballs", 1, 0, 0, 5);
         RegisterDynamicAnimation("metaballs", 0, 256, 256);


         RegisterSpriteTemplate("font", 1, 0, 0, 0);
         RegisterSpriteAnimation("font", 0, "font", "font", 0, 0, 0, 0);

         RegisterSpriteTemplate("font2", 1, 0, 0, 0);
         RegisterSpriteAnimation("font2", 0, "font2", "font2", 0, 0, 0, 0);

         RegisterSpriteTemplate("numbers", 1, 0, 0, 0);
         RegisterSpriteAnimation("numbers", 0, "numbers", "numbers", 0, 0, 0, 0);

         // Each font takes its glyphs from the sprite id registered just above, so its template
         // and animation come first. The last argument is the spacing adjustment.
         RegisterFont("main", "font", -3);
         RegisterFont("main_light", "font2", -3);
         RegisterFont("numbers", "numbers", -12);
         
         RegisterSpriteTemplate("stars", 1, 0, 0, 0);
         RegisterFramedAnimation(
            "stars",
            0,
            "fluids_ui",
            "fluids_ui",
            0,
            0,
            0,
            new string[] {"stars_1", "stars_2", "stars_3" });
      }
      
      private ScreenRotation InternalAllowedRotation
      {
         get
         {
            // The game screen is compared by reference, so a rotation other than portrait is
            // allowed only while that exact instance is on top.
            return ((CurrentScreen != null) && (CurrentScreen == m_gameScreen)) ? ScreenRotation.All : ScreenRotation.Portrait;
         }
      }

      /// <summary>
      /// Disposing the reader also disposes the asset stream, so each stream can be read only once.
      /// </summary>
      private static String ReadFile(Stream stream)
      {
         using (TextReader tr = new StreamReader(stream))
         {
            return tr.ReadToEnd();
         }
      }


      private void Init()
      {
         // Preferences are loaded before the screens are created, so the screens see the restored
         // level history and replenish time.
         LoadPreferences();
         
         m_stageSelectScreen = new Screens.StageSelectScreen(this, m_player);
         m_gameScreen = new Screens.GameScreen(this, m_player);
         m_levelSelectScreen = new Screens.LevelSelectScreen(this, m_player);
         m_marketScreen = new Screens.MarketScreen(this, m_player);
         
         // The stage select screen becomes the root of the stack, and the back navigation in
         // SwitchScreen never pops below it.
         m_views.Push(m_stageSelectScreen);
         m_stageSelectScreen.Init(null);
         
         Windows.Add(m_stageSelectScreen);
         
         // NextMusic is passed as the end callback, so playback alternates between "music" and
         // "music_1" for as long as the game runs.
         GameSound.PlayMusic("music", NextMusic);
      }
      
      private void NextMusic(string music)
      {
         GameSound.PlayMusic(music == "music" ? "music_1" : "music", NextMusic);
      }
      
      private void InternalUpdate()
      {
         m_player.UpdateTimer();
      }
      
      private void InternalDraw(object canvas)
      {
      }
      

      
      public void LoadPreferences()
      {
         // A missing "replenish" key gives -1. On the next UpdateTimer the elapsed time is then
         // enormous, so energy refills to MaxEnergy. Parsing through ToString accepts either the
         // string that SavePreferences writes or a boxed number.
         m_player.LastReplenish = m_player.Data.ContainsKey("replenish") ? long.Parse(m_player.Data["replenish"].ToString()) : -1;

         // Always open the first stage
         m_player.Data["openstage_blue"] = true;
         
         // Load stages
         foreach (KeyValuePair<string, object> pair in m_player.Data)
         {
            // Keys such as "stage_blue" give the stage id "blue", the text after the six-character
            // prefix.
            if (pair.Key.StartsWith("stage_"))
            {
               string stageId = pair.Key.Substring(6);
               
               try
               {
                  // Stage data format
                  // levelId:result:score:amulets|...|levelId:result:score:amulets
                  Console.WriteLine("Stage " + stageId + " string: " + pair.Value);
                  string[] levels = pair.Value.ToString().Split('|');
                  for (int i = 0; i < levels.Length; ++i)
                  {
                     string[] levelInfo = levels[i].Split(':');
                     // Fields are stored as levelId:result:score:amulets, but AddLevelHistory
                     // takes score before result. For example, "4:2:1500:1" records level 4 with
                     // result 2, score 1500 and 1 amulet. A malformed entry stops its stage's
                     // parsing in the catch below, and levels parsed before it stay recorded.
                     m_player.AddLevelHistory(stageId, levelInfo[0], int.Parse(levelInfo[2]), int.Parse(levelInfo[1]), int.Parse(levelInfo[3]));
                  }
               }
               catch (Exception ex)
               {
                  Console.Error.WriteLine("Invalid stage data " + ex + ": " + pair.Value);
               }
            }
         }
      }
      
      public void SavePreferences(bool full)
      {
         // The replenish time is written on every save; level history is written only when full is
         // true.
         m_player.Data["replenish"] = m_player.LastReplenish.ToString();
         
         // Save stages
         if (full)
         {
            // Each stage is saved as one "stage_" + id entry with its levels joined by '|', the
            // format LoadPreferences reads.
            foreach (KeyValuePair<string, IDictionary<string, LevelHistory>> stage in m_player.HistoryRecord)
            {
               System.Text.StringBuilder builder = new System.Text.StringBuilder();
               
               foreach (KeyValuePair<string, LevelHistory> history in stage.Value)
               {
                  LevelHistory h = history.Value;
                  builder.Append(h.LevelId);
                  builder.Append(':');
                  builder.Append(h.CompletedResult);
                  builder.Append(':');
                  builder.Append(h.Score);
                  builder.Append(':');
                  builder.Append(h.Amulets);
                  builder.Append('|');
               }
               
               // Drops the trailing '|'. Stage dictionaries created by AddLevelHistory always hold
               // at least one level, so the builder is never empty for them.
               m_player.Data["stage_" + stage.Key] = builder.ToString(0, builder.Length - 1);
            }
         }
      }
      
      public void SwitchScreen(IAppScreen source, ApplicationScreen targetId, bool back, object param)
      {
         // Requests from any screen other than the top of the stack are ignored, so a screen that
         // is already leaving cannot trigger a second switch.
         if (source != m_views.Peek())
         {
            return;
         }
            
         IAppScreen target = null;
         // A back request to ApplicationScreen.Back leaves target null, which means the screen
         // just below the top. Back without the back flag falls to the default case and does
         // nothing.
         if (back && targetId == ApplicationScreen.Back)
         {
            // Do not setup new screen
         }
         else
         {
            switch (targetId)
            {
            case ApplicationScreen.Market:
               target = m_marketScreen;
               break;
               
            case ApplicationScreen.LevelSelect:
               target = m_levelSelectScreen;
               
               m_levelSelectScreen.Init(m_stageSelectScreen.SelectedStage, param is bool && ((bool) param));
               break;
               
            case ApplicationScreen.StageSelect:
               target = m_stageSelectScreen;
               
               m_stageSelectScreen.Init(param as string);
               break;
               
            case ApplicationScreen.Game:
               target = m_gameScreen;
               
               // The game screen is pushed even when Init returns false; only Start is skipped.
               if (m_gameScreen.Init(m_stageSelectScreen.SelectedStage, m_levelSelectScreen.SelectedLevel, true))
               {
                  m_gameScreen.Start();
               }
               break;
               
            default:
               Console.WriteLine("Going to switch to unknown screen: " + targetId);
               return;
            }
         }

         
         if (back || target == null)
         {
            // Peeks under the top by popping and pushing it again, so this needs at least two
            // screens on the stack.
            if (target == null)
            {
               IAppScreen current = m_views.Pop();
               target = m_views.Peek();
               m_views.Push(current);
            }

            // When leaving the market, only the market animates out; the target gets no Appear
            // call.
            if (source == m_marketScreen)
            {
               source.Remove(ScreenAnimation.Top);
            }
            else if (target == m_gameScreen || source == m_gameScreen)
            {
               target.Appear(ScreenAnimation.Fade);
               source.Remove(ScreenAnimation.Fade); 
            }
            else
            {
               target.Appear(ScreenAnimation.Left);
               source.Remove(ScreenAnimation.Right);
            }
            
            // Pops down to the target. Screens skipped on the way are removed without animation,
            // while source and target keep the animations started above. For example, in
            // [StageSelect, LevelSelect, Game], Game going back to StageSelect pops Game and then
            // LevelSelect, and only LevelSelect gets Remove(None).
            while (m_views.Peek() != target && m_views.Count > 1)
            {
               IAppScreen screen = m_views.Pop();
               
               if (screen != target && screen != source)
               {
                  screen.Remove(ScreenAnimation.None);
               }
            }
            
            // If the target was not on the stack, the loop stops at the root, and the target is
            // pushed above it.
            if (m_views.Count == 1 && m_views.Peek() != target)
            {
               m_views.Push(target);
            }
         }
         else
         {
            // Opening the market animates only the market in from the top; the source screen is
            // not removed.
            if (target == m_marketScreen)
            {
               target.Appear(ScreenAnimation.Top);
            }
            else if (target == m_gameScreen || source == m_gameScreen)
            {
               source.Remove(ScreenAnimation.Fade); 
               target.Appear(ScreenAnimation.Fade);
            }
            else
            {
               source.Remove(ScreenAnimation.Left);
               target.Appear(ScreenAnimation.Right);
            }
            
            // Forward moves always push, so the same screen instance can appear on the stack more
            // than once.
            m_views.Push(target);
         }
      }
      
      public void SwitchScreen(IAppScreen source, ApplicationScreen targetId, bool back)
      {
         SwitchScreen(source, targetId, back, null);
      }
   }
   
   /// <summary>
   /// Holds persistent key/value data with a change counter, best results per stage and level,
   /// energy regeneration, and per-game session totals.
   /// </summary>
   public class PlayerBase
   {
      /// <summary>
      /// Keys starting with "system_" or "volatile_" survive Clear; GameController stores stage
      /// history under "stage_" keys and the replenish time under "replenish".
      /// </summary>
      private      IDictionary<string, object> m_data;
      private      int m_version;
      
      public const int EnergyReplenishInterval = 900000; // 15 mins
      public const int MaxEnergy = 10;
      public const int StartEnergy = 5;
      
      private int m_sessionScore;
      private int m_sessionResult;
      private int m_sessionAmulets;
      
      private long m_lastReplenish;

      /// <summary>
      /// Maps stage id to level id to the best recorded LevelHistory; it is filled only through
      /// AddLevelHistory in the code here.
      /// </summary>
      private readonly IDictionary<string, IDictionary<string, LevelHistory>> m_historyRecord = new Dictionary<string, IDictionary<string, LevelHistory>>();

      public PlayerBase()
      {
         // Every CollectionChanged raised by the dictionary increments Version, which lets callers
         // detect that the data changed.
         m_data = new ObservableDictionary<string, object>();
         ((ObservableDictionary<string, object>) m_data).CollectionChanged += new EventHandler(PlayerBase_CollectionChanged);
      }
      
      public IDictionary<string, object> Data
      {
         get
         {
            return m_data;
         }
      }
      
      public int Version
      {
         get
         {
            return m_version;
         }
      }
      
      /// <summary>
      /// The entries collected here are the "volatile_" and "system_" ones, and they are put back
      /// after the wipe, so only the other keys are lost.
      /// </summary>
      public void Clear()
      {
         List<KeyValuePair<string, object>> toRemove = new List<KeyValuePair<string, object>>();
         foreach (KeyValuePair<string, object> pair in m_data)
         {
            if (pair.Key.StartsWith("volatile_") || pair.Key.StartsWith("system_"))
            {
               toRemove.Add(pair);
            }
         }
         
         m_data.Clear();
         
         foreach (KeyValuePair<string, object> pair in toRemove)
         {
            m_data.Add(pair);
         }
         
         // This increment is in addition to any that the change events of Clear and Add produce.
         m_version++;
      }
      
      private void PlayerBase_CollectionChanged(object sender, EventArgs e)
      {
         m_version++;
      }
      
      /// <summary>
      /// Returns the stored value only if it is exactly of type T. Otherwise it writes the default
      /// into the data and returns it. For example, "energy" stored as a boxed long is not an int,
      /// so it is replaced by 5.
      /// </summary>
      public T GetValue<T>(string key, T def)
      {
         object value;
         if (m_data.TryGetValue(key, out value) && (value is T))
         {
            return (T) value;
         }
         
         m_data[key] = def;
         return def;
      }

      public int ReplenishTimeLeft
      {
         get
         {
            // Milliseconds until the next energy point, or 0 at full energy. With LastReplenish
            // 600000 ms ago, 900000 - 600000 = 300000 remains. It goes negative once more than one
            // interval has passed since UpdateTimer last ran.
            return Energy >= MaxEnergy ? 0 : EnergyReplenishInterval - (int) (CustomDateTime.Now.Ticks / TimeSpan.TicksPerMillisecond - LastReplenish);
         }
      }
      
      public long LastReplenish
      {
         get
         {
            return m_lastReplenish;
         }
         set
         {
            m_lastReplenish = value;
         }
      }
      
      public int Energy
      {
         get
         {
            // Reading Energy when no int is stored writes StartEnergy into the data.
            return GetValue("energy", StartEnergy);
         }
         set
         {
            m_data["energy"] = value;
         }
      }
      
      public int Amulets
      {
         get
         {
            return GetValue("amulets", 0);
         }
         set
         {
            m_data["amulets"] = value;
         }
      }
      
      public int SessionAmulets
      {
         get
         {
            return m_sessionAmulets;
         }
         set
         {
            m_sessionAmulets = value;
         }
      }
      
      public int SessionScore
      {
         get
         {
            return m_sessionScore;
         }
         set
         {
            m_sessionScore = value;
         }
      }
      
      public int SessionResult
      {
         get
         {
            return m_sessionResult;
         }
         set
         {
            m_sessionResult = value;
         }
      }
      
      public IDictionary<string, IDictionary<string, LevelHistory>> HistoryRecord
      {
         get
         {
            return m_historyRecord;
         }
      }

      public void AddLevelHistory(string stageId, string levelId, int score, int result, int amulets)
      {
         // Results are capped at 3, so GetStageProgress adds at most 3 per level.
         if (result > 3)
         {
            result = 3;
         }
         
         // The first record for a stage creates that stage's level dictionary.
         if (m_historyRecord.ContainsKey(stageId))
         {
            IDictionary<string, LevelHistory> stageInfo = m_historyRecord[stageId];
            if (stageInfo.ContainsKey(levelId))
            {
               LevelHistory record = stageInfo[levelId];
               // Merges field by field: the lowest score, with a stored 0 treated as unset, and
               // the highest result and amulet count. For example, a stored score of 1200 and a
               // new one of 900 keep 900, while a stored result of 2 and a new one of 1 keep 2.
               record.SetData(
                  record.Score == 0 ? score : Math.Min(record.Score, score),
                  Math.Max(record.CompletedResult, result),
                  Math.Max(record.Amulets, amulets));
            }
            else
            {
               stageInfo[levelId] = new LevelHistory(stageId, levelId, score, result, amulets);
            }
         }
         else
         {
            m_historyRecord[stageId] = new Dictionary<string, LevelHistory>();
            m_historyRecord[stageId][levelId] = new LevelHistory(stageId, levelId, score, result, amulets);
         }
      }
      
      public LevelHistory GetLevelHistory(string stageId, string levelId)
      {
         if (m_historyRecord.ContainsKey(stageId))
         {
            IDictionary<string, LevelHistory> stageInfo = m_historyRecord[stageId];
            if (stageInfo.ContainsKey(levelId))
            {
               return stageInfo[levelId];
            }
         }
         
         return null;
      }
      
      public int GetStageProgress(string stageId)
      {
         int total = 0;
         if (m_historyRecord.ContainsKey(stageId))
         {
            IDictionary<string, LevelHistory> record = m_historyRecord[stageId];
            foreach (KeyValuePair<string, LevelHistory> pair in record)
            {
               // Sums the results of every level in the stage; results 3, 2 and 0 give 5.
               total += pair.Value.CompletedResult;
            }
         }
         return total;
      }
      
      public int GetFinishedLevels(string stageId)
      {
         int total = 0;
         if (m_historyRecord.ContainsKey(stageId))
         {
            IDictionary<string, LevelHistory> record = m_historyRecord[stageId];
            foreach (KeyValuePair<string, LevelHistory> pair in record)
            {
               if (pair.Value.CompletedResult > 0)
               {
                  ++ total;
               }
            }
         }
         return total;
      }
      
      public int GetFinishedLevels()
      {
         int total = 0;
         foreach (IDictionary<string, LevelHistory> record in m_historyRecord.Values)
         {
            foreach (KeyValuePair<string, LevelHistory> pair in record)
            {
               if (pair.Value.CompletedResult > 0)
               {
                  ++ total;
               }
            }
         }
         return total;
      }

      
      ///<summary>
      /// Computes the energy based on the time passed.
      ///</summary>
      public bool UpdateTimer()
      {
         // Uses milliseconds, the same unit as LastReplenish and EnergyReplenishInterval.
         long now = CustomDateTime.Now.Ticks / TimeSpan.TicksPerMillisecond;
         
         // At full energy the timer keeps restarting, so the first point after energy drops takes
         // a full interval.
         if (Energy == MaxEnergy)
         {
            LastReplenish = now;
            return false;
         }
         
         long dt = now - LastReplenish;
         if (dt >= EnergyReplenishInterval)
         {
            // Grants one point per whole interval elapsed, capped at MaxEnergy.
            int value = Energy + (int) (dt / EnergyReplenishInterval);
            
            if (value > MaxEnergy)
            {
               value = MaxEnergy;
            }
            
            Energy = value;
            if (Energy != MaxEnergy)
            {
               // Keeps the unused part of the interval. For example, energy 4 with dt = 2000000
               // gains 2 points, giving 6, and the leftover 200000 ms moves LastReplenish to now -
               // 200000.
               LastReplenish = now - dt % EnergyReplenishInterval;
            }
            else
            {
               LastReplenish = now;
            }
            return true;
         }
         
         return false;
      }
      
      public void StartSession()
      {
         m_sessionResult = 0;
         m_sessionScore = 0;
         m_sessionAmulets = 0;
      }
      
      public void SubmitSession()
      {
         // Adds the session's amulets to the stored total; the session values stay set until
         // StartSession resets them.
         Amulets += SessionAmulets;
      }
   }
}
