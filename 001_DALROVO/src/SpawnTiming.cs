namespace DALROVO
{
    /// <summary>对话触发生成 Prefab 的时机.</summary>
    public enum SpawnTiming
    {
        /// <summary>在 ConversationTracker.OnEnable 生成 (首次激活时).</summary>
        OnEnable,
        /// <summary>在 ConversationTracker.OnConversationEnd 生成 (对话正常结束时).</summary>
        OnConversationEnd,
        /// <summary>在 ConversationTracker.Enter 生成 (进入对话区域时).</summary>
        OnEnter
    }
}
