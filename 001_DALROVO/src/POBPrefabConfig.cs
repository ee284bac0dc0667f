/*
 * Asset of serialized references to prefabs, components, materials and one color for shared
 * runtime objects such as pickups, projectiles, damage numbers, status bars and particles. Each
 * value is set in the inspector and exposed read-only through a property with a serialized backing
 * field.
 */
using DamageNumbersPro;
using UnityEngine;
using Sirenix.OdinInspector;
using DALROVO.Runtime;

namespace DALROVO
{
    [CreateAssetMenu(fileName = "PrefabData", menuName = "POB/ConfigData/PrefabData")]
    public class POBPrefabConfig : ConfigInitSingleton<POBPrefabConfig>
    {
        [field: SerializeField] public GameObject Dummy { get; private set; }
        [field: SerializeField] public GameObject DoorPortal { get; private set; }
        [field: SerializeField] public DALROVO.Item.DoorPickup DoorPickup { get; private set; }
        [field: SerializeField] public DALROVO.Item.ClassGrowthPickup ClassGrowthPickup { get; private set; }
        [field: SerializeField] public GameObject TransitionDoorPickup { get; private set; }
        [field: SerializeField] public DALROVO.Projectiles.Projectile ProjectileBase { get; private set; }
        [field: SerializeField] public EntityAfterImageSprite EntityAfterImage { get; private set; }
        /// <summary>
        /// DamageNumber and TextPopup share the DamageNumberMesh type but are separate assignable
        /// prefabs.
        /// </summary>
        [field: SerializeField] public DamageNumberMesh DamageNumber { get; private set; }
        [field: SerializeField] public DamageNumberMesh TextPopup { get; private set; }
        [field: SerializeField] public GameObject EntityStatsBar { get; private set; }
        /// <summary>
        /// Typed as MonoBehaviour, so any prefab component can be assigned here.
        /// </summary>
        [field: SerializeField] public MonoBehaviour AuraPrefab { get; private set; }
        [field: SerializeField] public BuffUI BuffUI { get; private set; }

        [field: SerializeField] public Material GenericMaterial { get; private set; }
        [field: SerializeField] public PhysicsMaterial2D BouncePhysicsMaterial2D { get; private set; }
        [field: SerializeField] public GameObject SpawnParticle { get; private set; }
        /// <summary>
        /// ColorUsage(true, true) shows alpha and allows HDR values in the inspector. The
        /// three-argument Color constructor sets alpha to 1.
        /// </summary>
        [field: SerializeField, ColorUsage(true, true)] public Color EntityShieldBarColor { get; private set; } = new Color(0.15f, 0.4f, 1f);
    }
}
