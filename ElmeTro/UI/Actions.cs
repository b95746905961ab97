using System;
using ElmeTro.Utility;

namespace ElmeTro.UI
{
    /// <summary>
    /// Something the controller runs once, when it has expired.
    /// </summary>
    public abstract class ActionBase
    {
        public abstract bool IsExpired();

        public abstract void Run(IWindowController controller);
    }

    /// <summary>
    /// Runs an Action once its delay in milliseconds has passed.
    /// </summary>
    public class SimpleAction : ActionBase
    {
        private readonly Action m_action;
        private readonly long m_runAt;

        public SimpleAction(Action action, int delay)
        {
            m_action = action;
            m_runAt = GameTime.Now + delay;
        }

        public override bool IsExpired()
        {
            return GameTime.Now >= m_runAt;
        }

        public override void Run(IWindowController controller)
        {
            m_action();
        }
    }
}
