namespace DALROVO.AbilitySystem
{
    /// <summary>
    /// Something whose size follows dynamic scale requests; a token's request is replaced by a
    /// later one with the same token and removed by ClearDynamicScale.
    /// </summary>
    public interface IDynamicScaleReceiver
    {
        void ApplyDynamicScale(DynamicScaleRequest request);
        void ClearDynamicScale(DynamicScaleToken token);
    }
}
