using System;
using ElmeTro.Utility;

namespace ElmeTro.UI
{
    /// <summary>
    /// What a window asks of the program that hosts it.
    /// </summary>
    public interface IWindowController
    {
        int ScreenWidth { get; }
        int ScreenHeight { get; }
        int TopPadding { get; }
        int BottomPadding { get; }
        float ButtonScale { get; }
        bool IsSmallScreen { get; }
        WindowObjectArray Windows { get; }

        void AddAction(ActionBase action);
        void DrawBlackout(float alpha);
        void SetClipRect(int x, int y, int width, int height);
        void MakePurchase(string id, Action<bool> callback);
    }

    /// <summary>
    /// The game's side of the controller: sprites, fonts, sensors and logging.
    /// </summary>
    public interface IGameUI : IWindowController
    {
        float SensorX { get; }
        float SensorY { get; }

        SpriteBase CreateSprite(string id, Vector2 position);
        Font GetFont(string id);
        INativeButton CreateNativeButton(Vector2 position, Vector2 size, string style);
        void LogMessage(string message);
        void LogError(string error);
        void RegisterSpriteTemplate(string id, float scale, float collisionX, float collisionY, int detail);
        void RegisterSpriteAnimation(string id, int animationId, string resourceId, string binResourceId, int frames, float speed, float pivotX, float pivotY);
        void LoadSpriteData(string id);
    }

    /// <summary>
    /// A button drawn by the platform itself.
    /// </summary>
    public interface INativeButton
    {
    }

    [Flags]
    public enum WindowFlags
    {
        None = 0,
        /// <summary>Darkens what lies beneath while shown.</summary>
        Foreground = 1,
        /// <summary>A touch outside the window closes it.</summary>
        RemoveOnTouch = 2,
        /// <summary>The window's own background takes no touch; only its children do.</summary>
        NotClickable = 4,
        NoTouch = 8
    }

    public enum LabelAlign
    {
        Left = 0,
        Start = Left,
        First = Left,
        Center = 1,
        Middle = Center
    }

    /// <summary>
    /// Key codes as the program sends them.
    /// </summary>
    public enum SpecialKey
    {
        Escape = 2,
        BackButton = 2,
        Left = 3,
        Right = 4,
        Up = 5,
        Down = 6,
        Space = 7,
        Enter = 8,
        Minus = 15,
        Plus = 16,
        Backspace = 21,
        Character = 22,
        A = 23, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z
    }
}
