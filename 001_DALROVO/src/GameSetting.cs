/*
 * Nine gameplay setting keys numbered 0 to 8 in declaration order.
 */
namespace DALROVO
{
    public enum GameSetting
    {
        TapDashDirection,
        VFXIntensity,
        CameraShake,
        DamageText,
        GamepadRumble,
        HitStopIntensity,
        DamageFeedback,
        AttackFacesMouse,
        CombatImpact,
    }
}
