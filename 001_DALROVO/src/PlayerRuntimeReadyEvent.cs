using UnityEngine;

namespace DALROVO
{
    /// <summary>
    /// 플레이어 부팅 완료 이벤트.
    /// </summary>
    public sealed class PlayerRuntimeReadyEvent : BaseEvent<PlayerRuntimeReadyEvent, Player>
    {
        
    }
}
