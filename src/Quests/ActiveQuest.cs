/*
 * Holds one progress counter per objective of a quest definition; the quest is complete when every
 * counter reaches its objective's Count.
 */
namespace QubeQraft.Quests;

/// <summary>Przyjęte zadanie i postęp każdego celu.</summary>
public sealed class ActiveQuest
{
    public QuestDefinition Def;
    public int[] Progress;

    public ActiveQuest(QuestDefinition def, int[] progress = null)
    {
        Def = def;
        Progress = new int[def.ObjectiveCount];
        // Saved progress is copied only up to the shorter array and clamped to 0..Count. Missing
        // entries start at 0 and extra ones are dropped.
        if (progress != null)
            for (int i = 0; i < Progress.Length && i < progress.Length; i++)
                Progress[i] = System.Math.Clamp(progress[i], 0, def.Objectives[i].Count);
    }

    public bool ObjectiveDone(int i) => Progress[i] >= Def.Objectives[i].Count;

    public bool IsComplete
    {
        get
        {
            for (int i = 0; i < Progress.Length; i++)
                if (!ObjectiveDone(i)) return false;
            // With zero objectives the quest is complete at once.
            return true;
        }
    }
}
