using BehaviorDesigner.Runtime;
using DALROVO;

namespace AI.Tasks
{
    /// <summary>
    /// A behaviour tree variable holding the music a task plays.
    /// </summary>
    [System.Serializable]
    public class SharedMusic : SharedVariable<MusicInfo>
    {
        public static implicit operator SharedMusic(MusicInfo value) => new SharedMusic { mValue = value };
    }
}
