namespace DALROVO
{
    // Shared tag for boss-style fights. It is used for UI/presentation and ordinary
    // core combat resilience; it does not make the actor immune to applied effects.
    public enum SuperArmorLevel
    {
        None, // 无
        I, // 终极破防（毁灭级）
        II, // 精英破防（重击级）
        III, // 常规破防（击晕级）
        UnStopable // 不可打断（凝视级）
    }
}
