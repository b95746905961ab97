/*
 * Keeps the top-level windows in one list whose order is both the update order and the paint
 * order, so later items are drawn over earlier ones.
 */
using System.Collections.Generic;

namespace ElmeTro.UI
{
    /// <summary>
    /// The controller's top windows, bottom first. A window added again moves to the top.
    /// </summary>
    public class WindowObjectArray
    {
        private readonly List<WindowObject> m_items;

        public WindowObjectArray(int capacity)
        {
            m_items = new List<WindowObject>(capacity);
        }

        public int Count
        {
            get { return m_items.Count; }
        }

        public WindowObject this[int index]
        {
            get { return m_items[index]; }
        }

        public void Add(WindowObject item)
        {
            // Removing first keeps each window in the list only once; Remove does nothing when the
            // window is absent.
            m_items.Remove(item);
            m_items.Add(item);
        }

        public void Remove(WindowObject item)
        {
            m_items.Remove(item);
        }

        public bool Update()
        {
            // Iterates a copy, so an item may add or remove windows during its Update without
            // breaking the loop.
            foreach (WindowObject item in m_items.ToArray())
                item.Update();
            return true;
        }

        public void Draw(object canvas)
        {
            foreach (WindowObject item in m_items.ToArray())
                item.Draw(canvas);
        }
    }
}
