/*
 * Data class for the DisableDamageOnStick component; it holds no settings.
 */
using UnityEngine.Scripting.APIUpdating;

namespace DALROVO.Projectiles
{
    [MovedFrom(true, null, "DALROVO.Runtime")]
    public class DisableDamageOnStickData : ProjectileComponentData<DisableDamageOnStick>
    {
        
    }
}
