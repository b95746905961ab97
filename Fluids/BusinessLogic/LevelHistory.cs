/*
 * Holds the recorded result of one level. The stage and level ids are fixed at construction, while
 * the score, completion result and amulet count can be overwritten later through SetData.
 */
namespace Fluids.BusinessLogic
{
  public class LevelHistory
  {
    public LevelHistory(string stageId, string levelId, int score, int result, int amulets)
    {
      m_stageId = stageId;
      m_levelId = levelId;
      m_score = score;
      m_amulets = amulets;
      m_completedResult = result;
    }

    public int Score
    {
      get { return m_score; }
    }
    public int Amulets
    {
      get { return m_amulets; }
    }
    public string StageId
    {
      get { return m_stageId; }
    }
    public string LevelId
    {
      get { return m_levelId; }
    }
    public int CompletedResult
    {
      get { return m_completedResult; }
    }

    /// <summary>
    /// Replaces all three mutable values together. The stage and level ids keep the values given to
    /// the constructor.
    /// </summary>
    public void SetData(int score, int result, int amulets)
    {
      m_score = score;
      m_amulets = amulets;
      m_completedResult = result;
    }

    private readonly string m_stageId;
    private readonly string m_levelId;

    private int m_score;
    private int m_completedResult;
    private int m_amulets;
  }
}
