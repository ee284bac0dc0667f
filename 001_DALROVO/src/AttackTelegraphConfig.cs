/*
 * Holds the tuning data for attack telegraph lines as a config singleton asset: the prefab, the
 * material and one AttackTelegraphStyle for each of five line styles, plus shared width, fade,
 * lane and boundary values. GetStyle turns a line style into its style block, and IsReady reports
 * whether the asset holds everything needed to draw.
 */
using DALROVO.FSMSystem;
using System;
using UnityEngine;

namespace DALROVO
{
    [ManageableData()]
    [CreateAssetMenu(fileName = "AttackTelegraphConfig", menuName = "POB/ConfigData/AttackTelegraphConfig")]
    public sealed class AttackTelegraphConfig : ConfigLoadSingleton<AttackTelegraphConfig>
    {
        public AttackTelegraphHitMode DefaultHitMode;
        public AttackTelegraph Prefab;
        [Tooltip("材质只提供 Shader / 渲染状态；下方数值通过每实例属性块应用，不修改源材质。")]
        public Material Material;
        /// <summary>
        /// Uses Unity's object truth test, so a missing or destroyed Material gives null instead of
        /// throwing.
        /// </summary>
        public Shader Shader => Material ? Material.shader : null;
        /// <summary>
        /// Dashed, Chevron, Dots and Braid map to their own fields, and every other value, Laser
        /// included, falls through to Laser. The result is this asset's own instance, so changes to
        /// it change the config.
        /// </summary>
        public AttackTelegraphStyle GetStyle(AttackTelegraphLineStyle style)
        {
            switch (style)
            {
                case AttackTelegraphLineStyle.Dashed: return Dashed;
                case AttackTelegraphLineStyle.Chevron: return Chevron;
                case AttackTelegraphLineStyle.Dots: return Dots;
                case AttackTelegraphLineStyle.Braid: return Braid;
                default: return Laser;
            }
        }
        /// <summary>
        /// False unless the prefab has a LineRenderer, the material passes
        /// AttackTelegraph.SupportsMaterial and all five style blocks are non-null. A null block
        /// fails this check even if GetStyle would never pick it.
        /// </summary>
        public bool IsReady => Prefab && Prefab.GetComponent<LineRenderer>() && AttackTelegraph.SupportsMaterial(Material) && Laser != null && Dashed != null && Chevron != null && Dots != null && Braid != null;
        [Tooltip("仅决定画法，不改变攻击判定。攻击形状由对应攻击数据选择，缺省为直线。")]
        public AttackTelegraphLineStyle DefaultStyle = AttackTelegraphLineStyle.Dashed;
        public float InitialWidth = 0.4f;
        public float FinalWidth = 0.1f;
        public float WidthDuration = 1f;
        public float DisplayLength = 50f;
        public float WidthScale = 2.4f;
        public float AppearanceSeconds = 0.12f;
        [Range(0f, 1f)] public float InitialReveal = 0.25f;
        public float StartFade = 0.12f;
        public float EndFade = 1.4f;
        public float ClippedFade = 0.08f;
        [Tooltip("仅吸收浮点误差，不把不同方向或分开的弹道拉到一起。")]
        [Range(0.0001f, 0.01f)] public float MergeAxisTolerance = 0.001f;
        public float SourceMarkerLength = 0.12f;
        [Tooltip("墙前内部圆润收尾长度；不会越过真实表面。")]
        public float SurfaceCapLength = 0.12f;
        /// <summary>
        /// HideInInspector fields are still serialized, so values already stored on an asset stay
        /// in effect even though the Inspector no longer shows them.
        /// </summary>
        [HideInInspector] public float MinimumLaneSpacing = 0.18f;
        [HideInInspector] public float LaneSpacingScale = 0.75f;
        [HideInInspector] public float LaneJoinDistance = 0.65f;
        [HideInInspector, Tooltip("两条直线并入装饰轨道的最大横向距离；不改变攻击轴。")]
        public float OverlapJoinDistance = 0.1f;
        [HideInInspector, Tooltip("已重叠的线超过此距离才分开；应大于并入距离，避免临界抖动。")]
        public float OverlapReleaseDistance = 0.24f;
        [HideInInspector, Tooltip("装饰轨道合分的缓动时间，使用全局玩法时钟；真实端点始终即时更新。")]
        public float LaneTransitionSeconds = 0.12f;
        [HideInInspector]
        public Color AlternateLaneColor = new Color(1f, 0.6f, 0.16f, 1f);
        [HideInInspector] public float AlternateLaneTint = 0.65f;
        [HideInInspector] public float LanePhaseOffset = 0.37f;
        [HideInInspector] public float OverlapHaloScale = 0.4f;
        [HideInInspector] public float OverlapRailScale = 0.35f;
        [HideInInspector] public float AxisOpacity = 0.18f;
        [HideInInspector] public float AxisHalfWidth = 0.008f;
        [Tooltip("只控制范围边界的描画；半径、宽度、角度必须由攻击提供。")]
        [Range(0f, 1f)] public float FillOpacity = 0.08f;
        public float BoundaryWidth = 0.08f;
        /// <summary>
        /// Laser and Dashed keep the class defaults, while Chevron, Dots and Braid override some
        /// fields in their initializers. These initializers only seed a new asset; values
        /// serialized on an existing asset win.
        /// </summary>
        public AttackTelegraphStyle Laser = new AttackTelegraphStyle();
        public AttackTelegraphStyle Dashed = new AttackTelegraphStyle();
        public AttackTelegraphStyle Chevron = new AttackTelegraphStyle
        {
            CoreColor = new Color(1f, 0.72f, 0.52f, 1f),
            HaloColor = new Color(0.38f, 0.035f, 0.045f, 1f),
            PatternLength = 2.2f,
            FlowSpeed = 0.4f,
            CoreInner = 0.09f,
            CoreOuter = 0.18f,
            HaloStrength = 0.3f,
            PatternBaseLine = 0.72f,
            PatternStrength = 0.6f,
            ArrowWidth = 0.035f
        };
        public AttackTelegraphStyle Dots = new AttackTelegraphStyle { PatternStrength = 0.95f };
        public AttackTelegraphStyle Braid = new AttackTelegraphStyle { PatternBaseLine = 0.08f };
    }

    /// <summary>
    /// Serializable, so Unity stores each instance inline in the config asset. There is one block
    /// per line style, holding its colors, core, halo, rail, dash, tracer, arrow, dot and braid
    /// values.
    /// </summary>
    [Serializable]
    public sealed class AttackTelegraphStyle
    {
        public Color CoreColor = new Color(1f, 0.42f, 0.3f, 1f);
        public Color HaloColor = new Color(1f, 0.025f, 0.02f, 1f);
        [Range(0f, 1f)] public float Opacity = 1f;
        public float PatternLength = 0.9f;
        [Tooltip("每个 owner-clock 秒经过的纹样周期；冻结时停止。")]
        public float FlowSpeed = 1f;
        public float CoreInner = 0.14f;
        public float CoreOuter = 0.28f;
        public float CoreStrength = 0.72f;
        public float HaloStrength = 0.2f;
        public float HaloFalloff = 5.5f;
        [Range(0f, 1f)] public float RailPosition = 0.72f;
        public float RailWidth = 0.06f;
        public float RailStrength = 0.38f;
        [Range(0f, 1f)] public float DashDuty = 0.62f;
        [Range(0f, 1f)] public float TracerStrength = 0.28f;
        public float TracerSharpness = 6f;
        public float PatternStrength = 0.9f;
        public float PatternBaseLine = 0.1f;
        [Range(0f, 1f)] public float ArrowSlope = 0.3f;
        public float ArrowWidth = 0.07f;
        public float DotRadius = 0.55f;
        [Range(0f, 1f)] public float BraidAmplitude = 0.56f;
        public float BraidWidth = 0.12f;
    }
}
