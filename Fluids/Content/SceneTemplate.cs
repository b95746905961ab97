/*
 * Immutable record pairing a scene id with its background and foreground names, all set once in
 * the constructor.
 */
using ElmeTro.Utility;

namespace Fluids.Content
{
  public sealed class SceneTemplate
  {
    public readonly string ID;
    public readonly string Foreground;
    public readonly string Background;

    public SceneTemplate(string id, string background, string foreground)
    {
      ID = id;
      Background = background;
      Foreground = foreground;
    }
  }
}
