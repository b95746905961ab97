namespace Fluids.Content
{
    /// <summary>
    /// The kinds of mini-game object, read from an object's "type" attribute. Numbering starts at
    /// 1, as ContentManager rejects 0.
    /// </summary>
    public enum TemplateType
    {
        Simple = 1,
        Trap = 2,
        InactiveTrap = 3,
        Exit = 4
    }
}
