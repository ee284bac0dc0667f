/*
 * Models the ends of a lightning arc so they can follow a moving target, emission source or weapon
 * muzzle, then freeze in place once that anchor goes away. LightningArcEndpoint holds either a
 * fixed snapshot or a reference with a local offset (on a source transform, weapon or contact
 * collider), and Resolve turns it back into world positions each frame. Freeze bakes the last
 * position and drops every reference. LightningArcAnchor owns one endpoint and freezes it when the
 * target Core raises Disable. LightningArcActorStyle carries the target's collider-based node
 * scale and sorting layer and order for rendering.
 */
using DALROVO.CoreSystem;
using DALROVO.Weapons;
using UnityEngine;
using UnityEngine.Rendering;

namespace DALROVO.Projectiles
{
    /// <summary>
    /// As a struct, each copy carries its own following or frozen state, so Resolve and Freeze only
    /// change the copy they run on; LightningArcAnchor keeps the copy that is updated over time.
    /// </summary>
    internal struct LightningArcEndpoint
    {
        public Vector3 LastPosition { get; private set; }
        public bool HasTargetJunction { get; private set; }
        /// <summary>
        /// With no junction, the junction falls back to the current end point.
        /// </summary>
        public Vector3 JunctionPosition => HasTargetJunction ? junctionPosition : LastPosition;
        /// <summary>Frozen endpoint 的实时锚点；只允许动态 Overlay 读取，方向 VFX 不得用它伪装成已保存端点。</summary>
        public Core LiveTarget => followTarget ? target : null;
        /// <summary>
        /// Null once the endpoint no longer follows, or when the collider has been destroyed or
        /// disabled.
        /// </summary>
        public Collider2D Surface
        {
            get
            {
                if (!followTarget || !surface || !surface.enabled) return null;
                return surface;
            }
        }
        /// <summary>真实投射物/发散弧段的起点标记；关系类弧段不保留闪电发射语义。</summary>
        public bool IsEmission { get; private set; }
        public LightningArcActorStyle Style => actorStyle;

        Core target;
        bool followTarget;
        /// <summary>
        /// Set only by FromSource; it makes Resolve and Freeze position the end through
        /// sourceAttachment and sourceLocalOffset instead of a surface or the damage position.
        /// </summary>
        bool followSourceTransform;
        Vector3 sourceLocalOffset;
        Transform sourceAttachment;
        IWeaponRuntime sourceWeapon;
        WeaponDataSO sourceWeaponData;
        Collider2D surface;
        /// <summary>
        /// The contact is stored in the collider's local space, so the end rides on the surface as
        /// the collider moves and rotates.
        /// </summary>
        Vector3 surfaceLocalPoint;
        Vector3 junctionPosition;
        Vector3 junctionLocalPoint;
        LightningArcActorStyle actorStyle;

        /// <summary>无目标时的位置快照。</summary>
        public static LightningArcEndpoint FromSnapshot(Vector3 position) => new LightningArcEndpoint { LastPosition = position };
        /// <summary>发射源位置快照；视觉类型保持为“源”。</summary>
        public static LightningArcEndpoint FromEmissionSnapshot(Vector3 position) => new LightningArcEndpoint { LastPosition = position, IsEmission = true };
        public static LightningArcEndpoint FromTarget(Core targetCore, bool follow)
        {
            // A null core gives an end at the origin with no junction; Resolve then freezes it at
            // once.
            Vector3 position = targetCore ? targetCore.DamagePosition : Vector3.zero;
            return new LightningArcEndpoint
            {
                target = targetCore,
                followTarget = follow,
                actorStyle = LightningArcActorStyle.Bind(targetCore),
                LastPosition = position,
                HasTargetJunction = targetCore,
                junctionPosition = position
            };
        }
        /// <summary>
        /// The endpoint follows only when sourceCore exists, and the offset is stored in the
        /// source's local space so the end moves and rotates with it.
        /// </summary>
        public static LightningArcEndpoint FromSource(Core sourceCore, Vector3 worldPosition) => new LightningArcEndpoint
        {
            target = sourceCore,
            actorStyle = LightningArcActorStyle.Bind(sourceCore),
            followTarget = sourceCore,
            followSourceTransform = true,
            sourceAttachment = sourceCore ? sourceCore.transform : null,
            sourceLocalOffset = sourceCore ? sourceCore.transform.InverseTransformPoint(worldPosition) : Vector3.zero,
            LastPosition = worldPosition,
            IsEmission = true
        };

        /// <summary>武器源跟随枪口；武器缺失或失效时回退到本体的局部偏移。</summary>
        public static LightningArcEndpoint FromWeaponSource(Core core, IWeaponRuntime weapon, Vector3 position)
        {
            LightningArcEndpoint endpoint = FromSource(core, position);
            // Keeps the body-relative source unless the weapon is a live, active Component in the
            // scene that belongs to the same core.
            if (weapon is not Component component || !component || !component.gameObject.activeInHierarchy
                || weapon.Core != core || !weapon.IsActive) return endpoint;
            endpoint.sourceAttachment = component.transform;
            endpoint.sourceLocalOffset = component.transform.InverseTransformPoint(position);
            endpoint.sourceWeapon = weapon;
            // The weapon data at capture time is stored so Resolve can detect a weapon swap and
            // fall back to the body.
            endpoint.sourceWeaponData = weapon.WeaponData;
            return endpoint;
        }

        // 接触点贴在碰撞体表面；节点汇合点取碰撞体中心偏移。
        public static LightningArcEndpoint FromContact(Core core, bool follow, Vector3 origin, int seed, Collider2D collider = null)
        {
            LightningArcEndpoint endpoint = FromTarget(core, follow);
            // Without a given collider, the DamageReceiver's collider is used; if none is usable,
            // the end stays on the damage position.
            if (!collider && core && core.TryGetCoreComponent(out DamageReceiver body)) collider = body.Coll;
            if (!collider || !collider.enabled) return endpoint;
            Vector3 contact = LightningArcContactUtility.ResolveContact(collider, origin, seed);
            endpoint.LastPosition = contact;
            endpoint.surface = collider;
            endpoint.actorStyle.SetSurface(collider);
            endpoint.surfaceLocalPoint = collider.transform.InverseTransformPoint(contact);
            endpoint.HasTargetJunction = true;
            // The junction is set to the collider's offset in local space, not to the contact
            // point.
            endpoint.junctionLocalPoint = collider.offset;
            endpoint.junctionPosition = collider.transform.TransformPoint(endpoint.junctionLocalPoint);
            return endpoint;
        }

        /// <summary>下一节点不在当前表面内时，朝下一节点重新求取接触点。</summary>
        public LightningArcEndpoint Toward(Vector3 next, int seed)
        {
            // Only a live endpoint with a surface is re-projected, and only when the next point
            // lies outside that collider; the new contact is aimed from next and keeps following.
            if (LiveTarget && Surface && !surface.OverlapPoint(next))
                return FromContact(target, true, next, seed, surface);
            return this;
        }

        public Vector3 Resolve()
        {
            // Following needs a target that is active in the hierarchy and combat-targetable;
            // otherwise the endpoint freezes and returns its last position.
            if (followTarget && target && target.gameObject.activeInHierarchy && target.IsCombatTargetable)
            {
                // 复用体稍后可能改换外观；渲染前仍需保持人物效果尺度。
                actorStyle.Refresh();
                if (followSourceTransform)
                {
                    // 挂点失效或武器已更换时，回退到本体变换并保留当前世界位置。
                    if (!sourceAttachment || !sourceAttachment.gameObject.activeInHierarchy
                        || (sourceWeapon != null && (!sourceWeapon.IsActive || !sourceWeaponData
                            || sourceWeapon.WeaponData != sourceWeaponData)))
                    {
                        // Rebasing on the body keeps the end at its current world position,
                        // because the new offset is LastPosition expressed in the body's local
                        // space.
                        sourceAttachment = target.transform;
                        sourceLocalOffset = sourceAttachment.InverseTransformPoint(LastPosition);
                        sourceWeapon = null;
                        sourceWeaponData = null;
                    }
                    LastPosition = sourceAttachment.TransformPoint(sourceLocalOffset);
                }
                else if (surface != null)
                {
                    if (surface && surface.enabled)
                    {
                        LastPosition = surface.transform.TransformPoint(surfaceLocalPoint);
                        junctionLocalPoint = surface.offset;
                        junctionPosition = surface.transform.TransformPoint(junctionLocalPoint);
                    }
                    else Freeze();
                }
                else
                {
                    // With neither a source nor a surface, the end tracks the damage position and
                    // also serves as the junction.
                    LastPosition = target.DamagePosition;
                    junctionPosition = LastPosition;
                }
            }
            else Freeze();
            return LastPosition;
        }

        public void Freeze()
        {
            // Takes one last position from the anchor being followed if it still exists; a source
            // whose weapon data changed keeps its previous LastPosition.
            if (followTarget && target)
            {
                if (followSourceTransform && sourceAttachment
                    && (sourceWeapon == null || sourceWeapon.WeaponData == sourceWeaponData))
                    LastPosition = sourceAttachment.TransformPoint(sourceLocalOffset);
                else if (surface)
                {
                    LastPosition = surface.transform.TransformPoint(surfaceLocalPoint);
                    junctionPosition = surface.transform.TransformPoint(junctionLocalPoint);
                }
                else if (!followSourceTransform && surface == null)
                {
                    LastPosition = target.DamagePosition;
                    junctionPosition = LastPosition;
                }
            }
            // After this the endpoint is a pure snapshot: LiveTarget and Surface return null, and
            // later Resolve calls return LastPosition unchanged.
            target = null;
            followTarget = false;
            surface = null;
            sourceAttachment = null;
            sourceWeapon = null;
            sourceWeaponData = null;
            actorStyle.Freeze();
        }
    }

    /// <summary>持有一次端点订阅，确保对象禁用时把节点冻结在最后一帧。</summary>
    sealed class LightningArcAnchor
    {
        LightningArcEndpoint endpoint;
        Core subscribedTarget;
        /// <summary>
        /// A single cached delegate lets the same instance be added to and removed from
        /// Core.Disable.
        /// </summary>
        readonly System.Action freeze;

        public LightningArcAnchor() => freeze = Freeze;

        /// <summary>
        /// Drops any earlier subscription before taking the new endpoint, and subscribes only when
        /// that endpoint has a live target.
        /// </summary>
        public void Set(LightningArcEndpoint value)
        {
            Clear();
            endpoint = value;
            subscribedTarget = value.LiveTarget;
            if (subscribedTarget) subscribedTarget.Disable += freeze;
        }

        public Vector3 Resolve()
        {
            Vector3 position = endpoint.Resolve();
            // Once Resolve has frozen the endpoint, the Disable subscription is no longer needed
            // and is removed.
            if (!endpoint.LiveTarget) Unsubscribe();
            return position;
        }
        /// <summary>
        /// Returns a copy resolved this frame, which is either the current position or a frozen
        /// snapshot.
        /// </summary>
        public LightningArcEndpoint Capture()
        {
            Resolve();
            return endpoint;
        }
        /// <summary>只把本帧实时快照暴露给 Overlay；方向 VFX 必须绑定端点而不是这只动态 collider。</summary>
        public Collider2D Surface => endpoint.Surface;
        public LightningArcActorStyle Style => endpoint.Style;
        public Vector3 JunctionPosition => endpoint.JunctionPosition;
        public bool HasTargetJunction => endpoint.HasTargetJunction;

        void Freeze()
        {
            endpoint.Freeze();
            Unsubscribe();
        }
        public void Clear()
        {
            Unsubscribe();
            endpoint = default;
        }
        void Unsubscribe()
        {
            if (subscribedTarget) subscribedTarget.Disable -= freeze;
            subscribedTarget = null;
        }
    }

    /// <summary>记录目标的碰撞体与渲染排序，使闪电沿用 Renderer 所在 SortingGroup 的层级。</summary>
    internal struct LightningArcActorStyle
    {
        Collider2D body;
        Renderer renderer;
        SortingGroup group;
        float scale;

        /// <summary>
        /// An unset or non-positive scale reads as 1.
        /// </summary>
        public float Scale => scale > 0f ? scale : 1f;

        /// <summary>是否已从渲染器取得排序层级。</summary>
        public bool HasSorting { get; private set; }
        public int Layer { get; private set; }
        public int Order { get; private set; }

        public static LightningArcActorStyle Bind(Core core)
        {
            LightningArcActorStyle style = default;
            // A null core yields the default style: scale 1 and no sorting.
            if (!core) return style;
            // DamageReceiver 持有运行期受击/碰撞范围；单一对象只引用，不复制其几何状态。
            if (core.TryGetCoreComponent(out DamageReceiver body)) style.body = body.Coll;
            style.renderer = core.RootRenderer;
            if (style.renderer)
                // RootRenderer 可能是深层子件；沿祖先查找启用的 SortingGroup，遇到 sortAtRoot 即停止。
                for (Transform current = style.renderer.transform; current; current = current.parent)
                    if (current.TryGetComponent(out SortingGroup group) && group.enabled)
                    {
                        style.group = group;
                        if (group.sortAtRoot) break;
                    }
            style.Refresh();
            return style;
        }

        public void SetSurface(Collider2D collider)
        {
            body = collider;
            Refresh();
        }

        public void Refresh()
        {
            if (body && body.enabled)
                scale = LightningArcContactUtility.ResolveNodeScale(body.bounds.size);
            if (!renderer) return;

            // 组内容器只携带碰撞；效果只继承实际显示模型分配的最终顺序。
            HasSorting = true;
            // An enabled SortingGroup's layer and order take precedence over the renderer's own
            // values.
            Layer = group && group.enabled ? group.sortingLayerID : renderer.sortingLayerID;
            Order = group && group.enabled ? group.sortingOrder : renderer.sortingOrder;
        }
        public void Freeze()
        {
            // 引用的核心对象可能已被回池；清掉后续每帧读取，端点门面另行隔离它的 Overlay 出口。
            body = null;
            // Scale, HasSorting, Layer and Order keep their last values, so a frozen arc still
            // draws with the target's last sorting.
            renderer = null;
            group = null;
        }
    }
}
