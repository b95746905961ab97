/*
 * Stage map screen: a background image sized to the screen, with up to five stage icons placed
 * over it. Market, exit and sound buttons are added depending on player data. Init records the
 * chosen stage and rebuilds the icons, locking any that come more than one past the last fully
 * finished stage. Focus goes to the first unlocked stage that is not at 12 finished levels.
 * Pressing an unlocked icon stores its ID and switches to the level-select screen, while the sound
 * buttons toggle sound and music together and save the setting in player data.
 */
using System.Collections.Generic;
using ElmeTro.UI;
using ElmeTro.Utility;
using System.IO;
using Fluids.Content;

namespace Fluids.BusinessLogic.Screens
{
    public class StageSelectScreen : BaseScreen 
    {
        private string m_selectedStage;
        /// <summary>
        /// Icon positions in background coordinates, offset by m_back.Position when placed.
        /// InitStages stops at five stages so that index c stays within this array.
        /// </summary>
        private static Vector2[] s_stageIcons = new[]
                                                    {
                                                        new Vector2(368, 1134),
                                                        new Vector2(690, 584),
                                                        new Vector2(1614, 573),
                                                        new Vector2(1045, 948),
                                                        new Vector2(1658, 1188)
                                                    };
        private ButtonObject m_soundEnabledButton;
        private ButtonObject m_soundDisabledButton;
        private ButtonObject m_marketButton;
        private ButtonObject m_exitButton;
        /// <summary>
        /// Stage icons from the last InitStages call, kept so the next call can remove them.
        /// </summary>
        private List<WindowObject> m_elements;
        private WindowObject m_back;

        public StageSelectScreen(GameController controller, PlayerBase player)
            : base(controller, player, false)
        {
            //back
            m_back = new WindowObject(this, controller.CreateSprite("stages_back",new Vector2(Sprite.Size.X/2, Sprite.Size.Y/2)));
            // The background's scale is the ratio of the screen sprite's width to its width, so it
            // fits the screen's width. The next line centres the scaled image: x = screenWidth/2 -
            // scale*backWidth/2, and the same for y.
            m_back.Scale = Sprite.Size.X / m_back.Sprite.Size.X;
            m_back.Position = new Vector2(Sprite.Size.X / 2 - m_back.Scale * m_back.Sprite.Size.X / 2, Sprite.Size.Y / 2 - m_back.Scale * m_back.Sprite.Size.Y / 2);
            AddChild(m_back);

            //ui
            m_elements = new List<WindowObject>();
            InitUI(UIElements.Amulets);

            // Distance of the corner buttons from the screen edges: 120 or 150, times UIScale.
            var buttonOffset = (Controller.IsSmallScreen ? 120 : 150) * UIScale;

            // Shown only when system_purchases exists and is true. The stored value must be a bool
            // or the cast throws.
            if (m_player.Data.ContainsKey("system_purchases") && (bool)m_player.Data["system_purchases"])
            {
                m_marketButton = new ButtonObject(this, controller.CreateSprite("market_button", AlignPosition(ScreenStart + buttonOffset, ScreenBottom - buttonOffset)));
                m_marketButton.Sprite.PivotShift = new Vector2(0.5f, 0.5f);
                m_marketButton.Scale = UIScale;
                m_marketButton.OnPress += HandleMarketPress;
                m_marketButton.IsFocusable = true;

                AddChild(m_marketButton);
            }

            if (m_player.Data.ContainsKey("system_exit") && (bool)m_player.Data["system_exit"])
            {
                // Placed at the same bottom-left spot as the market button.
                m_exitButton = new ButtonObject(this, controller.CreateSprite("restart_button", AlignPosition(ScreenStart + buttonOffset, ScreenBottom - buttonOffset)));
                m_exitButton.Sprite.PivotShift = new Vector2(0.5f, 0.5f);
                m_exitButton.Scale = UIScale;
                m_exitButton.OnPress += HandleExitPress;
                m_exitButton.IsFocusable = true;

                AddChild(m_exitButton);
            }

            m_soundEnabledButton = new ButtonObject(this, controller.CreateSprite("music_button", AlignPosition(ScreenEnd - buttonOffset, ScreenBottom - buttonOffset)));
            // Sound counts as on when volatile_sound is absent. The disabled button gets the
            // opposite visibility, so exactly one of the two shows.
            m_soundEnabledButton.Visible = !m_player.Data.ContainsKey("volatile_sound") || (bool)m_player.Data["volatile_sound"];
            m_soundEnabledButton.Sprite.PivotShift = new Vector2(0.5f, 0.5f);
            m_soundEnabledButton.Scale = UIScale;
            m_soundEnabledButton.OnPress += HandleSoundPress;
            m_soundEnabledButton.IsFocusable = true;
            AddChild(m_soundEnabledButton);
 
            m_soundDisabledButton = new ButtonObject(this, controller.CreateSprite("music_button_disabled", AlignPosition(ScreenEnd - buttonOffset, ScreenBottom - buttonOffset)));
            m_soundDisabledButton.Visible = !m_soundEnabledButton.Visible;
            m_soundDisabledButton.Sprite.PivotShift = new Vector2(0.5f, 0.5f);
            m_soundDisabledButton.Scale = UIScale;
            m_soundDisabledButton.OnPress += HandleSoundPress;
            m_soundDisabledButton.IsFocusable = true;
            AddChild(m_soundDisabledButton);

            IsFocusable = true;
        }

        public string SelectedStage
        {
            get { return m_selectedStage; }
        }

        #region UI Navigation

        private void HandleBackPress(ButtonObject button)
        {
            m_parent.SwitchScreen(this, ApplicationScreen.Start, true);
        }

        private void HandleMarketPress(ButtonObject button)
        {
            m_parent.SwitchScreen(this, ApplicationScreen.Market, false);
        }

        private void HandleExitPress(ButtonObject button)
        {
            // Only sets the exit flag in player data; no screen switch happens here.
            m_player.Data["exit"] = true;
        }

        #endregion
        #region Navigation

        public void Init(string stageId)
        {
            m_selectedStage = stageId;
            InitStages();
        }

        private void InitStages()
        {
            // Removing the previous icons first keeps repeated Init calls from stacking a second
            // set.
            foreach (var e in m_elements)
                e.Remove();
            m_elements.Clear();

            ButtonObject nextFocused = null;

            var stages = m_parent.ContentManager.Stages;
            // Index of the last stage so far whose finished levels cover all its levels. The value
            // -1 means none, which leaves only stage 0 open.
            int lastIndex = -1;
            for (int c = 0; c < stages.Count && c < 5; c++)
            {
                var stage = stages[c];
                var finishedLevels = m_parent.Player.GetFinishedLevels(stage.ID);

                // A stage with no levels never counts as finished.
                if (finishedLevels >= stage.Levels.Count && stage.Levels.Count > 0 && c > lastIndex)
                    lastIndex = c;

                // Stages up to one past lastIndex are open. For example, if stage 0 is finished
                // and stage 1 is not, lastIndex is 0, so stages 0 and 1 are open and stages 2 to 4
                // are locked. Because lastIndex only moves forward, a finished later stage opens
                // the stage after it regardless of the stages before.
                var locked = c > lastIndex + 1;
                var pos = s_stageIcons[c] + m_back.Position;
                var pivotShift = new Vector2(0.472f, 0.693f);

                var stageScale = UIScale;

                if (locked)
                {
                    //lock
                    var element = new WindowObject(this, Controller.CreateSprite(Path.GetFileNameWithoutExtension(stage.StageIconLock), pos));
                    element.Sprite.PivotShift = pivotShift;
                    element.Scale = stageScale;
                    AddChild(element);
                    m_elements.Add(element);
                }
                else
                {
                    //unlocked
                    var element = new NativeButtonObject(this, Controller, pos, new Vector2(256, 256), stage.StageIcon);
                    element.Sprite.PivotShift = pivotShift;
                    element.Scale = stageScale;
                    element.IsFocusable = true;
                    // Copied per iteration so each handler selects its own stage.
                    var id = stage.ID;
                    element.OnPress += s => SelectStage(id);

                    AddChild(element);
                    m_elements.Add(element);

                    // The first open stage whose finished count is not 12 takes focus. If none
                    // qualifies, FocusNext picks one.
                    if (finishedLevels != 12 && nextFocused == null)
                        nextFocused = element;

                }
            }

            // The market and sound buttons are added again after the rebuilt icons; the exit
            // button is not.
            if (m_marketButton != null) AddChild(m_marketButton);
            if (m_soundEnabledButton != null) AddChild(m_soundEnabledButton);
            if (m_soundDisabledButton != null) AddChild(m_soundDisabledButton);

            if (nextFocused != null)
                nextFocused.SetFocus(true);
            else
                FocusNext();
        }

        public override bool Update()
        {
            // The UI is refreshed before the base update on each call.
            UpdateUI();
            return base.Update();
        }

        private void SelectStage(string stageId)
        {
            DoStartStage(stageId);
        }

        private void OpenStage(string stageId)
        {
            // Subtracts 20 amulets, records openstage_<id> and saves preferences before switching,
            // so the spend is stored first.
            m_player.Amulets -= 20;
            m_player.Data["openstage_" + stageId] = true;
            AppController.SavePreferences(true);
            DoStartStage(stageId);
        }

        private void DoStartStage(string stageId)
        {
            m_selectedStage = stageId;
            // The stage ID goes to the level-select screen as an extra argument.
            m_parent.SwitchScreen(this, ApplicationScreen.LevelSelect, false, stageId);
        }

        #endregion

        #region Sound

        private void HandleSoundPress(ButtonObject button)
        {
            GameSound.SoundEnabled = !GameSound.SoundEnabled;
            // Music follows the sound flag, so one button toggles both.
            GameSound.MusicEnabled = GameSound.SoundEnabled;
            
            m_soundEnabledButton.Visible = GameSound.SoundEnabled;
            m_soundDisabledButton.Visible = !GameSound.SoundEnabled;

            // PlayMusic(null) stops the music. Otherwise the "music" track starts with NextMusic
            // as its callback.
            if (!GameSound.MusicEnabled)
                GameSound.PlayMusic(null);
            else
                GameSound.PlayMusic("music", NextMusic);

            // Written under the volatile_ keys that the constructor reads to decide which sound
            // button is visible.
            m_player.Data["volatile_sound"] = GameSound.SoundEnabled;
            m_player.Data["volatile_music"] = GameSound.MusicEnabled;
        }

        private void NextMusic(string music)
        {
            // Alternates tracks: "music_1" follows "music", and "music" follows anything else.
            GameSound.PlayMusic(music == "music" ? "music_1" : "music", NextMusic);
        }

        #endregion
        #region FadeButton

        private class FadeButton : ButtonObject
        {
            private bool m_alphaAnimating;
            private int m_targetAlpha;
            private int m_alphaVector;

            public FadeButton(WindowObject parent, SpriteBase sprite)
                : base(parent, sprite)
            {
                // Starts faint at alpha 40 until focus animates it.
                Sprite.Alpha = 40;
            }

            protected override void AnimateFocus(bool value)
            {
                if (value)
                {
                    m_targetAlpha = 255;
                    m_alphaVector = 10;
                }
                else
                {
                    m_targetAlpha = 40;
                    m_alphaVector = -10;
                }
                m_alphaAnimating = true;
            }

            public override bool Update()
            {
                if (m_alphaAnimating)
                {
                    var alpha = Sprite.Alpha + m_alphaVector;
                    if (m_alphaVector > 0 && alpha >= m_targetAlpha || m_alphaVector < 0 && alpha <= m_targetAlpha)
                        m_alphaAnimating = false;
                    // Alpha steps by 10 per Update and stops at the first step at or past the
                    // target. Fading in from 40 takes 22 steps, and the last one is clamped from
                    // 260 to 255.
                    Sprite.Alpha = alpha > 255 ? 255 : alpha < 0 ? 0 : alpha;
                }
                return base.Update();
            }
        }

        #endregion
    }
}
