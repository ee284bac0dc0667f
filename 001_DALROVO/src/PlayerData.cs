/*
 * Serialized tuning asset that the player's states read through
 * ConfigInitSingleton<POBAssetsData>.Current.PlayerData, as PlayerState.playerData shows, with
 * MoveVelocity scaled there by the Stats movement value. Most values are auto-properties whose
 * backing fields Unity serializes through [field: SerializeField], so the Inspector writes them
 * while other code can only read them. The two public fields, accelerationCurve and startOffset,
 * stay writable from any code. The initializers are only the values a new asset starts with; an
 * existing asset keeps whatever was saved in it.
 */
using DALROVO.FSMSystem;
using DALROVO.Utilities;
using UnityEngine;

namespace DALROVO
{
    /// <summary>
    /// The player's entity data and movement tuning: speeds, times, curves, costs, particles and
    /// sounds of each movement state. Player parameters can still scale some of them at run time
    /// (see Player.GetPlayerParam).
    /// </summary>
    [CreateAssetMenu(fileName = "newPlayerData", menuName = "POB/Player Data/Base Data")]
    public class PlayerData : EntityData
    {
        /// <summary>
        /// [field: Header] targets the backing field, because Unity only draws Inspector attributes
        /// placed on serialized fields, not on properties.
        /// </summary>
        [field: Header("Locomotion")]
        [field: SerializeField] public float MoveVelocity { get; private set; } = 10f;
        [field: SerializeField] public float AccelerationDuration { get; private set; } = 0.2f;
        [field: SerializeField] public float BrakeDuration { get; private set; } = 0.2f;
        /// <summary>
        /// The default curve starts at value 1 at time 0 and eases down to 0 at time 1.
        /// </summary>
        [field: SerializeField] public AnimationCurve FrictionCurve { get; private set; } = AnimationCurve.EaseInOut(0f, 1f, 1f, 0f);
        /// <summary>
        /// A plain public field rather than a property, so any code can swap the curve at run time;
        /// its default rises from 0 at time 0 to 1 at time 1, the mirror of FrictionCurve.
        /// </summary>
        public AnimationCurve accelerationCurve = AnimationCurve.EaseInOut(0f, 0f, 1f, 1f);

        [field: Header("Jump")]
        [field: SerializeField] public float JumpVelocity { get; private set; } = 15f;
        [field: SerializeField] public int AmountOfJumps { get; private set; } = 2;
        [field: SerializeField] public float CoyoteTime { get; private set; } = 0.1f;
        [field: SerializeField] public float VariableJumpHeightMultiplier { get; private set; } = 0.5f;
        /// <summary>
        /// The GameObject and AudioClip references in this asset have no initializer, so they stay
        /// null until assigned in the Inspector, and code that uses them has to allow for that.
        /// </summary>
        [field: SerializeField] public GameObject JumpParticles { get; private set; }
        [field: SerializeField] public GameObject AirJumpParticles { get; private set; }
        [field: SerializeField] public GameObject LandParticles { get; private set; }
        [field: SerializeField] public GameObject LandXParticles { get; private set; }

        [field: Header("Wall")]
        [field: SerializeField] public float WallSlideVelocity { get; private set; } = 3f;
        [field: SerializeField] public float WallJumpVelocity { get; private set; } = 20f;
        /// <summary>
        /// The default (1, 2) is not unit length: its vertical part is twice its horizontal part.
        /// </summary>
        [field: SerializeField] public Vector2 WallJumpAngle { get; private set; } = new Vector2(1f, 2f);
        [field: SerializeField] public float WallJumpTime { get; private set; } = 0.4f;
        [field: SerializeField] public Vector2 StopOffset { get; private set; }
        /// <summary>
        /// Serialized and writable from any code, unlike StopOffset beside it; it starts at (0, 0).
        /// </summary>
        public Vector2 startOffset;

        [field: Header("Dash")]
        [field: SerializeField] public float DashTime { get; private set; } = 0.2f;
        [field: SerializeField] public float DashVelocity { get; private set; } = 30f;
        [field: SerializeField] public float BackDashTime { get; private set; } = 0.2f;
        [field: SerializeField] public float BackDashVelocity { get; private set; } = 20f;
        [field: SerializeField] public float DashStamina { get; private set; } = 1f;
        [field: SerializeField] public float DashGravity { get; private set; } = 0f;
        [field: SerializeField] public Vector2 DashDirection { get; private set; } = Vector2.right;
        /// <summary>
        /// Same default shape as FrictionCurve: 1 at time 0 easing to 0 at time 1.
        /// </summary>
        [field: SerializeField] public AnimationCurve DashCurve { get; private set; } = AnimationCurve.EaseInOut(0f, 1f, 1f, 0f);
        [field: SerializeField] public float DashDistBetweenAfterImages { get; private set; } = 0.5f;
        [field: SerializeField] public Color DashColor { get; private set; } = Color.white;
        [field: SerializeField] public AudioClip DashAudio { get; private set; }
        [field: SerializeField] public GameObject DashGroundParticles { get; private set; }
        [field: SerializeField] public GameObject DashAirParticles { get; private set; }

        [field: Header("Dodge")]
        [field: SerializeField] public float DodgeTime { get; private set; } = 0.3f;
        [field: SerializeField] public float DodgeVelocity { get; private set; } = 15f;
        /// <summary>
        /// Like WallJumpAngle, the default (1, 0.5) is not unit length.
        /// </summary>
        [field: SerializeField] public Vector2 DodgeDirection { get; private set; } = new Vector2(1f, 0.5f);
        [field: SerializeField] public float DodgeTimescale { get; private set; } = 0.5f;
        [field: SerializeField] public Vector2 DodgeCounterWindow { get; private set; } = new Vector2(0f, 0.3f);
        [field: SerializeField] public float DodgeRecoveryStamina { get; private set; } = 1f;
        [field: SerializeField] public float DodgeDistBetweenAfterImages { get; private set; } = 0.5f;
        [field: SerializeField] public AudioClip DodgeAudio { get; private set; }

        [field: Header("Sprint")]
        [field: SerializeField] public float SprintVelocity { get; private set; } = 15f;
        [field: SerializeField] public float SprintStamina { get; private set; } = 1f;
        [field: SerializeField] public float SprintGravity { get; private set; } = 1f;
        [field: SerializeField] public float SprintDistBetweenAfterImages { get; private set; } = 1f;

        [field: Header("Crouch and slide")]
        [field: SerializeField] public float CrouchColliderHeight { get; private set; } = 1f;
        [field: SerializeField] public float CrouchDamageColliderHeight { get; private set; } = 1f;
        [field: SerializeField] public float SlideStartVelocity { get; private set; } = 5f;
        [field: SerializeField] public float SlideTime { get; private set; } = 0.4f;
        [field: SerializeField] public float SlideBrakeTime { get; private set; } = 0.3f;
        /// <summary>
        /// Same 1-to-0 default as FrictionCurve.
        /// </summary>
        [field: SerializeField] public AnimationCurve SlideFrictionCurve { get; private set; } = AnimationCurve.EaseInOut(0f, 1f, 1f, 0f);
        [field: SerializeField] public float SlideColliderHeight { get; private set; } = 1f;
        [field: SerializeField] public float SlideDamageColliderHeight { get; private set; } = 1f;
        [field: SerializeField] public DamageInfo SlideDamageInfo { get; private set; }
        [field: SerializeField] public AudioClip SlideAudio { get; private set; }
        [field: SerializeField] public GameObject SlideParticle { get; private set; }

        [field: Header("Ground pound")]
        [field: SerializeField] public float GroundPoundInitialVelocity { get; private set; } = -20f;
        [field: SerializeField] public float GroundPoundVelocityMultiplier { get; private set; } = 1.1f;
        [field: SerializeField] public float GroundPoundDistBetweenAfterImages { get; private set; } = 0.5f;
        [field: SerializeField] public DamageInfo GPDamageInfo { get; private set; }
        [field: SerializeField] public CameraShakeConfig GPShake { get; private set; }
        [field: SerializeField] public AudioClip GroundPoundAudio { get; private set; }
        [field: SerializeField] public AudioClip GroundPoundLandAudio { get; private set; }
        [field: SerializeField] public GameObject GroundPoundLandParticle { get; private set; }

        /// <summary>
        /// Starts as an empty array, so a freshly created asset holds zero idle clips rather than
        /// null.
        /// </summary>
        [field: Header("Idle")]
        [field: SerializeField] public AnimationClip[] RandomIdleAnimation { get; private set; } = new AnimationClip[0];
    }
}
