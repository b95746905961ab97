/*
 * Holds a stage's icons and background together with its levels, in the order AddLevel receives
 * them. ContentManager fills that order from the document. GetFirstLevelId and GetNextLevelId walk
 * that order to step through the stage, and GetLevel searches it by id.
 */
using System;
using System.Collections.Generic;

namespace Fluids.Content
{
    public sealed class StageTemplate
    {
        public readonly String ID;
        public readonly String StageIcon;
        public readonly String StageIconLock;
        public readonly String LevelIcon;
        public readonly String LevelIconLock;
        public readonly String Background;

        /// <summary>
        /// Public and mutable, although it is also exposed through Levels; the list order is the
        /// level sequence.
        /// </summary>
        public readonly List<LevelTemplate> m_levels = new List<LevelTemplate>();

        public StageTemplate(String id, String stageIcon, String stageIconLock, String levelIcon, String levelIconLock, String background)
        {
            ID = id;
            StageIcon = stageIcon;
            LevelIconLock = levelIconLock;
            StageIconLock = stageIconLock;
            LevelIcon = levelIcon;
            Background = background;
        }

        public IList<LevelTemplate> Levels
        {
            get
            {
                return m_levels;
            }
        }

        /// <summary>
        /// Linear search, so the first level with the id wins; null means the id is not in this
        /// stage.
        /// </summary>
        public LevelTemplate GetLevel(String id)
        {
            foreach(LevelTemplate level in m_levels)
            {
                if(ContentManager.StringEquals(level.ID, id))
                {
                    return level;
                }
            }

            return null;
        }

        public void AddLevel(LevelTemplate template)
        {
            m_levels.Add(template);
        }

        /// <summary>
        /// Null when the stage has no levels.
        /// </summary>
        public String GetFirstLevelId()
        {
            return m_levels.Count > 0 ? m_levels[0].ID : null;
        }

        /// <summary>
        /// For levels [a, b, c], "b" gives "c". Both "c" and an unknown id give null, so null does
        /// not tell the last level apart from a missing one.
        /// </summary>
        public String GetNextLevelId(String id)
        {
            for(int i = 0; i < m_levels.Count; i++)
            {
                if(ContentManager.StringEquals(m_levels[i].ID, id))
                {
                    if(i < m_levels.Count - 1)
                    {
                        return m_levels[i + 1].ID;
                    }
                    return null;
                }
            }

            return null;
        }
    }
}
