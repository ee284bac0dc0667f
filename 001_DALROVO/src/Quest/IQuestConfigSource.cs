using System.Collections.Generic;

namespace TelnoLio.Quest
{
    /// <summary>Supplies the quest configs that QuestManager knows.</summary>
    public interface IQuestConfigSource
    {
        IReadOnlyList<QuestConfigSO> LoadConfigs();
    }
}
