/*
 * Senses the entity's surroundings with fans of 2D raycasts cast from the edges of its box
 * collider. Awake resolves the sibling Movement, builds the collider from the serialized bounds
 * and chooses layer masks from the Core's friendliness and entity type. Each PhysicUpdate rebuilds
 * five world-space ray ranges from the transform position and the stored bounds. The ground, wall,
 * ceiling, ledge and melee queries then read those ranges, using Movement's facing to pick the
 * front or back side. Query results therefore reflect the position at the last range rebuild.
 */
using DALROVO.Utilities;
using Sirenix.OdinInspector;
using UnityEngine;

namespace DALROVO.CoreSystem
{
    public class CollisionSenses : CoreComponent
    {

        #region Parameters

        /// <summary>
        /// Its FacingDirection picks the front and back ranges: 1 means the right side, and any
        /// other value selects the left side.
        /// </summary>
        private Movement movement;

        /// <summary>
        /// Also sets how far below the feet GroundLedge casts, with 0.1 added.
        /// </summary>
        [field: SerializeField, Range(0.15f, 15f)] public float GroundCheckDistance { get; private set; } = 0.5f;
        [field: SerializeField, Range(0.2f, 15f)] public float WallCheckDistance { get; private set; } = 0.5f;
        [field: SerializeField, Range(0.2f, 15f)] public float LedgeCheckDistance { get; private set; } = 1f;
        [field: SerializeField, Range(0.01f, 15f)] public float LedgeGrabDistance { get; private set; } = 0.25f;
        /// <summary>碰撞体边缘圆角半径，用于防止卡平台边缘</summary>
        [SerializeField, Range(0f, 0.1f), Tooltip("碰撞体边缘圆角半径，用于防止卡平台边缘")] private float edgeRadius = 0.05f;
        /// <summary>
        /// Number of rays spread evenly along each range, ends included; the lower bound of 3 keeps
        /// the divisor in EvaluateRayPositions above zero.
        /// </summary>
        [SerializeField, Range(3, 6)] int detectorCount = 3;
        /// <summary>
        /// When false, InitPhysics replaces the collider's shared material with the config's
        /// no-friction material.
        /// </summary>
        [SerializeField] private bool friction;
        [SerializeField] private float grabYRange = 0.5f;
        [SerializeField] private int grabRayCount = 3;
        
        /// <summary>碰撞体区域，记录左下角坐标和宽高，注意这是一个局部坐标，在代码中根据需要转为世界坐标</summary>
        [SerializeField] private Rect colliderBounds;
        /// <summary>
        /// World-space ray ranges rebuilt by CalculateRayRanged; they must be set through these
        /// fields, since the front and back properties hand out copies.
        /// </summary>
        private RayRange raysRight, raysLeft, raysUp, raysDown, raysInner;

        /// <summary>
        /// Per-instance masks filled by InitLayerMasks; their public properties return an empty
        /// mask until that has run.
        /// </summary>
        private LayerMask _whatIsAllPlatform;
        private LayerMask _whatIsAlly;
        private LayerMask _whatCanDamage;
        private LayerMask _whatCanCheck;
        // 【对象池 fix】仅作默认值，延迟初始化避免 NPC.Awake 中 core 未就绪导致 GetMask 返回无效 layer
        private bool _layerMaskInitialized = false;

        /// <summary>
        /// Static caches shared by every instance; each is filled on the first read of its property
        /// and is not recomputed afterwards.
        /// </summary>
        private static LayerMask? _platformLayer;
        private static LayerMask? _oneWayPlatformLayer;
        // Parryable 是反弹检测，应留在 _parryLayer。
        private static LayerMask? _parryLayer;
        private static LayerMask? _airPlatformLayer;
        private static LayerMask? _allPlatformLayer;
        private static LayerMask? _solidPlatformLayer;
        
        private Vector2 workspace;
        /// <summary>
        /// World-space collider rectangle recomputed in CalculateRayRanged, used as the corner
        /// source for the ranges.
        /// </summary>
        private Rect currentBounds;
        
        #endregion
        public BoxCollider2D Coll { get; private set; }
        
        /// <summary>
        /// Collider size scaled by the transform's world scale; Position below, by contrast, adds
        /// Coll.offset unscaled.
        /// </summary>
        public Vector2 CollSize => Coll.size * Coll.transform.lossyScale;

        private static float rayBuffer => config.RayBuffer;


        private RayRange raysFront => movement.FacingDirection == 1 ? raysRight : raysLeft;
        private RayRange raysBack => movement.FacingDirection == 1 ? raysLeft : raysRight;
        public Vector3 Position => (Vector3)Coll.offset + transform.position;
        /// <summary>
        /// Facing right this is the top end of the right side range, (max.x, max.y - rayBuffer);
        /// facing left, the same point on the left side.
        /// </summary>
        public Vector3 LedgeCheckHorizontal => movement.FacingDirection == 1 ? raysRight.End : raysLeft.End;
        public Vector3 LedgeGrabCheck => LedgeCheckHorizontal + Vector3.down * LedgeGrabDistance;
        public Vector3 GroundMid => Position + Vector3.down * Coll.size.y / 2;
        public Vector3 CeilingMid => Position + Vector3.up * Coll.size.y / 2;
        
        /// <summary>
        /// A default LayerMask has value 0 and matches no layer, so queries run before
        /// InitLayerMasks hit nothing.
        /// </summary>
        public LayerMask WhatIsAlly => _layerMaskInitialized ? _whatIsAlly : default;
        public LayerMask WhatCanDamage => _layerMaskInitialized ? _whatCanDamage : default;
        public LayerMask WhatCanCheck => _layerMaskInitialized ? _whatCanCheck : default;
        public LayerMask WhatIsAllPlatform => _layerMaskInitialized ? _whatIsAllPlatform : default;
        public static LayerMask PlatformLayer => _platformLayer ?? (_platformLayer = LayerMask.GetMask("Platform")).Value;
        public static LayerMask OneWayPlatformLayer => _oneWayPlatformLayer ?? (_oneWayPlatformLayer = LayerMask.GetMask("OneWayPlatform")).Value;
        public static LayerMask ParryLayer => _parryLayer ?? (_parryLayer = LayerMask.GetMask("Parryable")).Value;
        public static LayerMask AirPlatformLayer => _airPlatformLayer ?? (_airPlatformLayer = LayerMask.GetMask("AirPlatform")).Value;
        /// <summary>
        /// Unlike a player's WhatIsAllPlatform, this always includes AirPlatform.
        /// </summary>
        public static LayerMask AllPlatformLayer => _allPlatformLayer ?? (_allPlatformLayer = LayerMask.GetMask("Platform", "OneWayPlatform", "AirPlatform")).Value;
        public static LayerMask SolidPlatformLayer => _solidPlatformLayer ?? (_solidPlatformLayer = LayerMask.GetMask("Platform", "AirPlatform")).Value;

        
        
        /// <summary>
        /// Order matters: base.Awake registers with the Core, Movement must be resolved before any
        /// facing-based query, and InitPhysics must assign Coll before anything reads it.
        /// </summary>
        protected override void Awake()
        {
            base.Awake();
            
            movement = core.GetCoreComponent<Movement>();
            InitPhysics();
            InitLayerMasks();
            
        }

        /// <summary>
        /// 【对象池 fix】根据 core.IsFriendly 分派 layer 掩码。
        /// 必须在 core 完成 InitPoolableEnemy 后调用：Awake 期间 core.IsFriendly 默认 false，
        /// 若不强制刷新，池里回收再激活的敌人会沿用上次使用时的掩码。
        /// 同时供 EnemyEntity.InitCharacter 调用作为 post-init 兜底。
        /// </summary>
        public void InitLayerMasks()
        {
            bool isFriendly = core.IsFriendly;
            bool isPlayer = core.EntityType == EntityType.Player;
            // Friendly entities treat PlayerDamageable as allies, damage Damageable and check NPC;
            // all three swap for non-friendly ones.
            _whatIsAlly = LayerMask.GetMask(isFriendly ? "PlayerDamageable" : "Damageable");
            _whatCanDamage = LayerMask.GetMask(isFriendly ? "Damageable" : "PlayerDamageable");
            _whatCanCheck = LayerMask.GetMask(isFriendly ? "NPC" : "Player");
            // Player platform queries leave out AirPlatform; every other entity type includes it.
            _whatIsAllPlatform = isPlayer ? LayerMask.GetMask("Platform", "OneWayPlatform") : LayerMask.GetMask("Platform", "OneWayPlatform", "AirPlatform");
            _layerMaskInitialized = true;
        }

        /// <summary>
        /// read Height/Width from component BoxCollider2D
        /// </summary>
        private void InitPhysics()
        {
            // A zero-size bounds only logs a warning; setup carries on with it.
            if (colliderBounds.size == Vector2.zero)
            {
                Debug.LogWarning(core.Root.name+" "+gameObject.name + " no colliderBounds size");
            }

            Coll = core.Root.InitCollider(colliderBounds,false,edgeRadius);
            
            if (!friction)
            {
                Coll.sharedMaterial = config.NoFrictionMat;
            }
        }

        /// <summary>
        /// Ray ranges are rebuilt every physics step, so queries made later in the step use this
        /// step's position.
        /// </summary>
        public override void PhysicUpdate()
        {
            CalculateRayRanged();
        }
        public RaycastHit2D HorizontalCheck(int dir, float length, LayerMask layer)
        {
            // With dir of 1 or -1 this is an absolute side: the front range when it matches the
            // facing, otherwise the back range; any other value also gets the back range.
            return RunDetection(dir == movement.FacingDirection ? raysFront : raysBack, length, layer);
        }
        /// <summary>
        /// Casts down from the top edge for height - rayBuffer, so the rays stop rayBuffer above
        /// the bottom edge and catch platforms within the body's span.
        /// </summary>
        public RaycastHit2D Inner => RunDetection(raysInner, colliderBounds.height-rayBuffer, WhatIsAllPlatform);
        public RaycastHit2D Parry => RunDetection(raysInner, colliderBounds.height-rayBuffer, ParryLayer);
        public RaycastHit2D Ground => RunDetection(raysDown, GroundCheckDistance, WhatIsAllPlatform);
        /// <summary>
        /// 检测是否只接触单向平台（没有接触实体平台）
        /// </summary>
        public bool GroundOneWay => RunDetection(raysDown, GroundCheckDistance, OneWayPlatformLayer) && !RunDetection(raysDown, GroundCheckDistance, PlatformLayer);
        /// <summary>
        /// Looks only at the Platform layer, so one-way and air platforms overhead are ignored; the
        /// length reuses GroundCheckDistance.
        /// </summary>
        public RaycastHit2D Ceiling => RunDetection(raysUp, GroundCheckDistance, PlatformLayer);
        public RaycastHit2D FrontWall => RunDetection(raysFront, WallCheckDistance, WhatIsAllPlatform);
        public RaycastHit2D BackWall => RunDetection(raysBack, WallCheckDistance, WhatIsAllPlatform);

        /// <summary>
        /// Starts at LedgeCheckHorizontal raised by rayBuffer, which is the front top corner
        /// (max.x, max.y) when facing right, and casts forward for WallCheckDistance.
        /// </summary>
        public RaycastHit2D LedgeHorizontal =>
            PhysicUtilities.RayHit(LedgeCheckHorizontal + Vector3.up * rayBuffer, Vector2.right * movement.FacingDirection,
                WallCheckDistance, WhatIsAllPlatform);

        public RaycastHit2D LedgeGrab => PhysicUtilities.MultiHorizontalRaycast(LedgeGrabCheck, grabYRange, grabRayCount, WallCheckDistance, (int)WhatIsAllPlatform, movement.FacingDirection, VerticalRayPattern.Downward);

        /// <summary>
        /// Probes down from just past the front foot: facing right, the down range's End (max.x +
        /// rayBuffer, min.y); otherwise its Start (min.x - rayBuffer, min.y).
        /// </summary>
        public RaycastHit2D LedgeVertical => PhysicUtilities.RayHit(movement.FacingDirection == 1 ? raysDown.End : raysDown.Start, Vector2.down, LedgeCheckDistance, WhatIsAllPlatform);
        /// <summary>
        /// Uses Coll.offset for position but the stored bounds' height, so it can differ from
        /// GroundMid after SetColliderHeight.
        /// </summary>
        public RaycastHit2D LedgeVerticalGroundMid => PhysicUtilities.RayHit(Position + Vector3.down * colliderBounds.size.y / 2f, Vector2.down, LedgeCheckDistance, WhatIsAllPlatform);

        /// <summary>
        /// Example: facing right with bounds x 9.5 to 10.5, bottom y 0 and GroundCheckDistance 0.5,
        /// the ray starts at (10.5 + rayBuffer, -0.6) and casts left for 1.1 + rayBuffer, ending at
        /// x 9.4, just past the back edge.
        /// </summary>
        public RaycastHit2D GroundLedge => PhysicUtilities.RayHit((movement.FacingDirection == 1 ? raysDown.End : raysDown.Start) + Vector2.down*(GroundCheckDistance+0.1f), Vector2.left * movement.FacingDirection, colliderBounds.width+rayBuffer+0.1f, WhatIsAllPlatform);
        public RaycastHit2D MeleeAttackFix(float distanceMax, float distanceMin = 0f)
        {
            // A distanceMin of 0 means "use the default", so an explicit zero cannot be requested.
            // The default is derived from the width, starting the rays at the collider centre.
            if (distanceMin == 0f)
            {
                distanceMin = -colliderBounds.width / 2f;
            }

            // Length counts from the shifted start, so with the default start at the centre the
            // rays reach distanceMax - width/2 beyond the front edge; width 1 and distanceMax 2
            // give 1.5.
            return RunDetection(raysFront, distanceMax, WhatCanCheck, distanceMin);
        }

        /// <summary>
        /// 个性化碰撞体高度控制以支持滑铲或者下蹲动作
        /// </summary>
        /// <param name="height"></param>
        public void SetColliderHeight(float height)
        {
            // Only Coll changes; colliderBounds keeps its values, so the ray ranges and
            // ResetCollider still use the stored shape.
            var pos = Coll.offset;

            workspace.Set(Coll.size.x, height);
            //先相对原来的碰撞器缩放，再相对地面向上偏移(height/2)距离
            pos.y += (height - Coll.size.y) / 2;
            
            // Example: size.y 2 at offset.y 1 set to height 1 moves offset.y to 0.5, keeping the
            // bottom at y 0 relative to the transform.
            Coll.size = workspace;
            Coll.offset = pos;
        }

        /// <summary>
        /// 恢复碰撞体初始值
        /// </summary>
        public void ResetCollider()
        {
            // Restores whatever colliderBounds holds, which after SetCollider is that call's shape
            // rather than the inspector value.
            Coll.size = colliderBounds.size;
            Coll.offset = colliderBounds.position; 
        }

        public void SetCollider(Vector2 size, Vector2 offset)
        {
            Coll.size = size;
            Coll.offset = offset;

            // Stores offset as the Rect position, which CalculateRayRanged treats as the centre
            // offset; the ranges follow at the next PhysicUpdate or RefreshRayRanges.
            this.colliderBounds = new Rect(offset, size);
        }

        /// <summary>
        /// 刷新射线范围，用于碰撞体尺寸或偏移异步更新后需要立即刷新射线的情况
        /// </summary>
        public void RefreshRayRanges()
        {
            // 复用现有的射线计算方法来刷新射线范围
            // 这样可以确保射线范围与碰撞体边界保持同步
            CalculateRayRanged();
        }
        
        /// <summary>
        /// Returns the live collider values, which reflect SetColliderHeight even though
        /// colliderBounds does not.
        /// </summary>
        public (Vector2,Vector2) GetColliderConfig()
        {
            return ( Coll.size , Coll.offset);
        }

        void CalculateRayRanged()
        {
            // The bounds position is taken as the centre relative to the transform. Example:
            // transform (10, 0), position (0, 1), size (1, 2) gives min (9.5, 0) and max (10.5,
            // 2).
            currentBounds.Set(transform.position.x + colliderBounds.x - colliderBounds.width / 2,
                transform.position.y + colliderBounds.y - colliderBounds.height / 2, colliderBounds.width, colliderBounds.height);
            
            // Top and bottom ranges stretch rayBuffer past each side, while the side ranges below
            // stop rayBuffer short of the top and bottom.
            raysDown.Set(currentBounds.min.x - rayBuffer, currentBounds.min.y, currentBounds.max.x + rayBuffer,
                currentBounds.min.y, Vector2.down);
            raysUp.Set(currentBounds.min.x - rayBuffer, currentBounds.max.y, currentBounds.max.x + rayBuffer,
                currentBounds.max.y, Vector2.up);
            raysLeft.Set(currentBounds.min.x, currentBounds.min.y + rayBuffer, currentBounds.min.x,
                currentBounds.max.y - rayBuffer, Vector2.left);
            raysRight.Set(currentBounds.max.x, currentBounds.min.y + rayBuffer, currentBounds.max.x,
                currentBounds.max.y - rayBuffer, Vector2.right);
            //使用heightMax是为了让内部射线套住大部分高度
            raysInner.Set(currentBounds.min.x + rayBuffer, currentBounds.max.y, currentBounds.max.x - rayBuffer,
                currentBounds.max.y, Vector2.down);
        }

        Vector2[] rayPositions;
        
        /// <summary>
        /// Returns one shared buffer that the next call overwrites, so a caller must finish with it
        /// before another range is evaluated.
        /// </summary>
        Vector2[] EvaluateRayPositions(RayRange range)
        {
            if (rayPositions == null || rayPositions.Length != detectorCount)
            {
                rayPositions = new Vector2[detectorCount];
            }
            
            for (int i = 0; i < detectorCount; i++)
            {
                // With 3 detectors t is 0, 0.5 and 1, putting rays at Start, the midpoint and End.
                var t = (float)i / (detectorCount - 1);
                rayPositions[i] = Vector2.Lerp(range.Start, range.End, t);
            }

            return rayPositions;
        }

        /// <summary>
        /// runs all raycast from a direction, stops the moment something is detected
        /// </summary>
        RaycastHit2D RunDetection(RayRange range, float length, LayerMask layer, float minLength = 0f)
        {
            var rays = EvaluateRayPositions(range);
            // A negative minLength moves every ray start back against the cast direction; a
            // positive one moves it forward.
            var offset = minLength * range.Dir;
            
            foreach (var ray in rays)
            {
                // Rays are tried from Start to End and the first hit returns at once, so the
                // remaining rays are not cast.
                var hit = PhysicUtilities.RayHit(ray+offset, range.Dir, length, layer);
                
                if (hit)
                {
                    return hit;
                }
            }
            // An empty hit converts to false, which the bool-style checks such as GroundOneWay
            // rely on.
            return new RaycastHit2D();
        }
    }

    /// <summary>
    /// Value type: copying a RayRange copies its endpoints, so changes to a copy don't reach the
    /// stored range.
    /// </summary>
    [System.Serializable]
    public struct RayRange
    {
        [field: SerializeField] public Vector2 Start { get; private set; }
        [field: SerializeField] public Vector2 End { get; private set; }
        [field: SerializeField] public Vector2 Dir { get; private set; }

        private Vector2 workSpace;
        public void Set(float x1, float y1, float x2, float y2, Vector2 dir)
        {
            workSpace.Set(x1, y1);
            Start = workSpace;
            workSpace.Set(x2, y2);
            End = workSpace;

            Dir = dir;
        }
    }
}
