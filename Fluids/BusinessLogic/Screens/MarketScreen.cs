/*
 * Shows an in-game store as a window over a darkened backdrop. MarketScreen fades a black overlay
 * in on Appear and out on Remove, then advances the fade in Update by the GameTime elapsed since
 * the previous update or reset. Touches outside the window and Escape lead to the stage map. The
 * nested MarketWindow lays out its controls in a fixed 1627 by 1344 design space scaled to the
 * screen. Each purchase is confirmed through a GameDialog before calling the controller's
 * MakePurchase, and a successful amulet purchase adds to the player's amulets and saves
 * preferences.
 */
using System;

namespace Fluids.BusinessLogic.Screens
{
  using Fluids.Content;
  using ElmeTro.UI;
  using ElmeTro.Utility;

  public class MarketScreen : BaseScreen
  {
    /// <summary>
    /// Overlay alpha drawn each frame. m_blackoutRate is its change per GameTime unit, and
    /// m_blackoutTimeLeft counts the units still to apply.
    /// </summary>
    private float m_blackoutValue;
    private float m_blackoutRate;
    private int m_blackoutTimeLeft;
    /// <summary>
    /// GameTime of the previous completed Update or Reset; the fade advances by the time elapsed
    /// since then.
    /// </summary>
    private long m_lastUpdate;
    private MarketWindow m_market;

    internal class MarketWindow : Window
    {
      private MarketScreen m_marketScreen;
      private PlayerBase m_player;

      public MarketWindow(GameController controller, PlayerBase player, MarketScreen parent)
        : base(controller, new ElmeTro.UI.DummyObject.DummySprite(new Vector2(0, 0), new Vector2(1627, 1344)))
      {
        m_marketScreen = parent;
        m_player = player;
        // Scale starts at 95% of the button scale and is capped so 800 design units fit the screen
        // height. For example, a 600-pixel screen with ButtonScale 1 gives 760 > 600, so Scale
        // becomes 0.75. Scale is set before any child is placed because AlignPosition depends on
        // it.
        Scale = Controller.ButtonScale * 0.95f;
        if (800 * Scale > controller.ScreenHeight)
        {
          Scale = controller.ScreenHeight / 800.0f;
        }
        // Vertical offset centres the scaled window in the height left after both paddings,
        // below the top padding.
        Position = new Vector2((controller.ScreenWidth - Sprite.Size.X * Scale) / 2, controller.TopPadding + (controller.ScreenHeight - controller.BottomPadding - controller.TopPadding - Sprite.Size.Y * Scale) / 2);

        WindowObject back = new WindowObject(this, controller.CreateSprite("window_back", new Vector2(0, 0)));
        back.Scale = 1.5f;
        AddChild(back);

        WindowObject frontline = new WindowObject(this, controller.CreateSprite("window_top_separate", new Vector2(0, 0)));
        AddChild(frontline);

        // Local multiplier applied to every design coordinate below; at 1.0 the coordinates are
        // used as written.
        float scale = 1.0f;

        WindowObject divider = new WindowObject(this, controller.CreateSprite("window_top_cyan", new Vector2(Sprite.Size.X / 2, 23*scale)));
        divider.Sprite.PivotShift = new Vector2(0.5f, 0);
        AddChild(divider);

        // The close button sits 75 units in from the right edge and calls the screen's OnBack.
        ButtonObject closeButton = new ButtonObject(this, controller.CreateSprite("window_close", AlignPosition(1627 - 75*scale, 115*scale)));
        closeButton.Sprite.PivotShift = new Vector2(0.5f, 0.5f);
        closeButton.Scale = scale;
        closeButton.OnPress += HandleBackPress;
        AddChild(closeButton);

        WindowObject title = new WindowObject(this, controller.CreateSprite("title_market", new Vector2(Sprite.Size.X / 2, 90*scale)));
        title.Sprite.PivotShift = new Vector2(0.5f, 0.5f);
        AddChild(title);

        // The four purchase buttons form a 2×2 grid at x 560/1050 and y 420/820. Each one passes a
        // fixed id that HandlePurchasePress matches against the content's purchase list.
        ButtonObject purchaseNoAds = new ButtonObject(this, controller.CreateSprite("purchase_noads", AlignPosition(560 * scale, 420 * scale)));
        purchaseNoAds.Sprite.PivotShift = new Vector2(0.5f, 0.5f);
        purchaseNoAds.Scale = scale * 0.85f;
        purchaseNoAds.OnPress += (button) => HandlePurchasePress("noads");
        AddChild(purchaseNoAds);

        ButtonObject purchase5Amulets = new ButtonObject(this, controller.CreateSprite("purchase_5amulets", AlignPosition(1050 * scale, 420 * scale)));
        purchase5Amulets.Sprite.PivotShift = new Vector2(0.5f, 0.5f);
        purchase5Amulets.Scale = scale * 0.85f;
        purchase5Amulets.OnPress += (button) => HandlePurchasePress("5amulets");
        AddChild(purchase5Amulets);

        ButtonObject purchase20Amulets = new ButtonObject(this, controller.CreateSprite("purhcase_20amulets", AlignPosition(560 * scale, 820 * scale)));
        purchase20Amulets.Sprite.PivotShift = new Vector2(0.5f, 0.5f);
        purchase20Amulets.Scale = scale * 0.85f;
        purchase20Amulets.OnPress += (button) => HandlePurchasePress("20amulets");
        AddChild(purchase20Amulets);

        ButtonObject purchase80Amulets = new ButtonObject(this, controller.CreateSprite("purchase_80amulets", AlignPosition(1050 * scale, 820 * scale)));
        purchase80Amulets.Sprite.PivotShift = new Vector2(0.5f, 0.5f);
        purchase80Amulets.Scale = scale * 0.85f;
        purchase80Amulets.OnPress += (button) => HandlePurchasePress("80amulets");
        AddChild(purchase80Amulets);

        WindowObject buttonsDivider = new WindowObject(this, controller.CreateSprite("border", AlignPosition(Sprite.Size.X / 2, 1020 * scale)));
        buttonsDivider.Sprite.PivotShift = new Vector2(0.5f, 0.5f);
        AddChild(buttonsDivider);

        ButtonObject restoreButton = new ButtonObject(this, controller.CreateSprite("settings_button", AlignPosition(800*scale, 1160*scale)));
        restoreButton.Sprite.PivotShift = new Vector2(0.5f, 0.5f);
        restoreButton.Scale = scale;
        restoreButton.OnPress += HandleRestorePress;
        AddChild(restoreButton);

        Font font = controller.GetFont("main_light");
        LabelObject restoreLabel = new LabelObject(this, controller, font, parent.AppController.ResourceLoader.GetString("RestorePurchases"), LabelAlign.Center, LabelAlign.First);
        restoreLabel.Scale = 1.0f;
        restoreLabel.Position = AlignPosition(800 * scale, 1280 * scale);
        restoreLabel.Color = 0x3c2417;
        AddChild(restoreLabel);
      }

      public void Init()
      {
      }

      protected Vector2 AlignPosition(float x, float y)
      {
        // Truncates to whole screen pixels at the current Scale, then divides back into design
        // units so children land on pixel boundaries. For example, Scale 0.75 and x 75 give 56.25,
        // then 56, then 74.67.
        int pixelx = (int)(x * Scale);
        int pixely = (int)(y * Scale);
        return new Vector2(pixelx / Scale, pixely / Scale);
      }

      private void HandleBackPress(ButtonObject button)
      {
        m_marketScreen.OnBack();
      }

      private void HandleRestorePress(ButtonObject buttonObject)
      {
        GameDialog dialog = new GameDialog(Controller, m_marketScreen.AppController.ResourceLoader.GetString("Restore"),
          m_marketScreen.AppController.ResourceLoader.GetString("RestoreText"), string.Empty,
          m_marketScreen.AppController.ResourceLoader.GetString("RestoreQuestion"),
         "resume_button");
        // Only button 1 sends the fixed id "restore" through MakePurchase, with OnRestore as its
        // callback.
        dialog.OnResult += (int button) =>
        {
          if (button == 1)
          {
            Controller.MakePurchase(
              "restore", OnRestore);
          }
        };
      }

      private void OnRestore(bool success)
      {
      }

      /// <summary>
      /// Finds the purchase by linear search; an unknown id is written to standard error and
      /// nothing is shown. For a purchase with zero amulets, an existing
      /// "volatile_purchase_&lt;id&gt;" key in the player's Data shows an error dialog instead of
      /// the confirmation prompt.
      /// </summary>
      private void HandlePurchasePress(string purchaseId)
      {
        var purchases = m_marketScreen.AppController.ContentManager.Purchases;
        PurchaseTemplate purchase = null;

        foreach (var p in purchases)
        {
          if (p.ID == purchaseId)
          {
            purchase = p;
            break;
          }
        }

        if (purchase == null)
        {
          Console.Error.WriteLine("Asked for unknown purchase " + purchaseId);
          return;
        }

        if (purchase.Amulets == 0 && m_player.Data.ContainsKey("volatile_purchase_" + purchaseId))
        {
          new GameDialog(Controller, m_marketScreen.AppController.ResourceLoader.GetString("PurchaseError"),
              string.Format(m_marketScreen.AppController.ResourceLoader.GetString("AlreadyHave"), purchase.Name),
              string.Empty, string.Empty, string.Empty);
        }
        else
        {
          GameDialog dialog = new GameDialog(Controller, purchase.Name, purchase.Description, string.Empty,
            string.Format(m_marketScreen.AppController.ResourceLoader.GetString("PurchaseQuestion"), "it", "$" + purchase.Money),
            "resume_button");
          // Only button 1 starts the purchase, and only a true result from the controller reaches
          // OnPurchase.
          dialog.OnResult += (int button) =>
          {
            if (button == 1)
            {
              Controller.MakePurchase(
                purchase.ID, (bool success) =>
                {
                 if (success) OnPurchase(purchase);
                 });
            }
          };
        }
      }

      private void OnPurchase(PurchaseTemplate purchase)
      {
        // The buy sound plays on every successful purchase. Only purchases carrying amulets change
        // the player here: the amulets are added and preferences saved with true.
        GameSound.PlaySound("buy", 1.0f);

        if (purchase.Amulets == 0)
        {
          return;
        }

        m_player.Amulets += purchase.Amulets;
        m_marketScreen.AppController.SavePreferences(true);
      }
    }

    public MarketScreen(GameController controller, PlayerBase player) : base(controller, player, true)
    {
      m_market = new MarketWindow(controller, player, this);
      AddChild(m_market);

      // Starting the clock here lets the first Update measure from construction.
      m_lastUpdate = GameTime.Now;
    }

    private void HandleBackPress(ButtonObject button)
    {
      m_parent.SwitchScreen(this, ApplicationScreen.StageSelect, true);
    }

    public override void Appear(ScreenAnimation animation)
    {
      base.Appear(animation);
      // Fades to 0.75 over 150 units when animated, otherwise in 1 unit. Using 1 instead of 0
      // keeps Blackout from dividing by zero.
      Blackout(0.75f, animation == ScreenAnimation.None ? 1 : 150);
    }

    public override void Remove(ScreenAnimation animation)
    {
      base.Remove(animation);
      Blackout(0, animation == ScreenAnimation.None ? 1 : 150);
    }

    protected void Blackout(float target, int time)
    {
      // The rate is taken from the current value, so a fade started partway still reaches the
      // target in exactly time units. For example, going from 0 to 0.75 over 150 gives 0.005 per
      // unit; time must not be zero.
      m_blackoutRate = (target - m_blackoutValue) / time;
      m_blackoutTimeLeft = time;
    }

    public override bool Draw(object canvas)
    {
      // The overlay is drawn before the base draw so the market window appears on top of it.
      Controller.DrawBlackout(m_blackoutValue);
      return base.Draw(canvas);
    }

    public override void Reset()
    {
      base.Reset();
      m_lastUpdate = GameTime.Now;
      m_blackoutValue = 0;
      m_blackoutTimeLeft = 0;
      m_blackoutRate = 0;
    }

    public override bool Update()
    {
      // When the base update fails, m_lastUpdate is not advanced, so the next successful update's
      // delta also includes this time.
      if (!base.Update())
      {
        return false;
      }

      UpdateUI();
      m_market.Update();

      if (m_blackoutTimeLeft > 0)
      {
        // Elapsed time is clamped to the time remaining so the value ends on the target. For
        // example, with 40 units left and 60 elapsed, only 40 are applied.
        int delta = (int)(GameTime.Now - m_lastUpdate);
        if (delta > m_blackoutTimeLeft) delta = m_blackoutTimeLeft;
        m_blackoutTimeLeft -= delta;
        m_blackoutValue += m_blackoutRate * delta;
      }

      m_lastUpdate = GameTime.Now;
      return true;
    }

    public void Init()
    {
      // Centres the window horizontally at the top edge, replacing the vertical position set in
      // the window's constructor.
      m_market.Position = new Vector2((Controller.ScreenWidth - m_market.Sprite.Size.X * m_market.Scale) / 2, 0);
      m_market.Init();
    }

    public override bool Touch(float x, float y, bool press, bool unpress, int pointer)
    {
      // Every touch is reported as handled. A release that the window neither processed nor hit
      // switches to the stage map.
      bool processed = m_market.Touch(x, y, press, unpress, pointer);
      if (!processed && !m_market.HitTest(x, y) && unpress)
      {
        m_parent.SwitchScreen(this, ApplicationScreen.StageMap, true);
      }

      return true;
    }

    public override bool Key(SpecialKey key, bool up, char character)
    {
      // Escape acts only on key release; other keys and presses go to the base handler.
      if (up && key == SpecialKey.Escape)
      {
        OnBack();
        return true;
      }

      return base.Key(key, up, character);
    }

    private void OnBack()
    {
      m_parent.SwitchScreen(this, ApplicationScreen.StageMap, true);
    }
  }
}
