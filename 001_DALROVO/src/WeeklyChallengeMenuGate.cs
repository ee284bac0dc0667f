namespace DALROVO
{
    public static class WeeklyChallengeMenuGate
    {
        public static bool IsSupportedPlatform { get; } =
#if UNITY_STANDALONE ||UNITY_EDITOR||UNITY_IOS|| UNITY_ANDROID || UNITY_IPHONE || TEST
        true;
#else
        false;
#endif
        
        public static bool IsModeAvailable(ModeType mode)
        {
            // 只有周常挑战受平台门控；其余模式不在限制范围内，一律可用。
            return mode != ModeType.WeeklyChallenge || IsSupportedPlatform;
        }
    }
}
