/*
 * Holds the idle-mode settings asset and applies them. Apply turns on background running, sets
 * vsync, frame rate, render scale and shadows, and switches 3D and 2D physics to script-driven
 * simulation. It also disables the scene manager, effect manager and player components.
 * QualityBackup records the same values so they can be put back, which means Capture must run
 * before Apply, and Restore or Revert on exit.
 */
using System;
using System.Collections.Generic;
using DALROVO;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.Scripting.APIUpdating;

namespace TALVOLIX
{
    [MovedFrom(true, null, "POB.Runtime")]
    [CreateAssetMenu(fileName = "IdleConfig", menuName = "POB/IdleConfig")]
    public class IdleProfile : ConfigInitSingleton<IdleProfile>
    {
        /// <summary>
        /// Written straight to Application.targetFrameRate. Unity honours that target only while
        /// vSyncCount is 0, which is why vSyncCount defaults to 0 here.
        /// </summary>
        [Header("Render/Timing")] public int targetFps = 15;
        [Range(10, 100)] public int renderScalePercent = 50;
        public int vSyncCount = 0;

        [Header("Toggles")] public bool disableShadows = true;

        [Header("主题配置")] public List<IdleTheme> themes = new List<IdleTheme>();

        // ① 进入时调用：写入挂机设置
        public void Apply()
        {
            // 后台也跑倒计时（支撑"窗口最小化后回来统一补发"）
            Application.runInBackground = true;

            QualitySettings.vSyncCount = vSyncCount;

            // 降低目标帧率
            Application.targetFrameRate = targetFps;

            // 渲染降档
            var urp = GraphicsSettings.currentRenderPipeline as UniversalRenderPipelineAsset;
            // Applies only while a URP asset is active. The percent is divided by 100, so 50 gives
            // a render scale of 0.5.
            if (urp != null) urp.renderScale = renderScalePercent / 100f;

            if (disableShadows) QualitySettings.shadows = ShadowQuality.Disable;

            // 物理改为手动模拟
            Physics.simulationMode = SimulationMode.Script;
            // In Script mode neither physics engine steps on its own; bodies move only when
            // something calls Simulate.
            Physics2D.simulationMode = SimulationMode2D.Script;

            // 游戏自身的 Update 型系统停掉
            if (PersistentSingleton<POBSceneManager>.Instance != null)
                PersistentSingleton<POBSceneManager>.Instance.enabled = false;

            // Each singleton is checked for null so Apply still works when some of them are
            // absent.
            if (PersistentSingleton<EffectManager>.Instance != null)
                PersistentSingleton<EffectManager>.Instance.enabled = false;

            if (PersistentSingleton<Player>.Instance != null)
                PersistentSingleton<Player>.Instance.enabled = false;
        }

        // ② 退出时调用：还原
        public void Revert(QualityBackup bak)
        {
            // The backup must come from QualityBackup.Capture taken before Apply, because Apply
            // saves nothing itself.
            bak.Restore();
        }
    }

    /// <summary>
    /// An immutable snapshot of every setting and component flag that Apply changes.
    /// </summary>
    public readonly struct QualityBackup
    {
        private readonly int vSync;
        private readonly int targetFps;
        private readonly ShadowQuality shadows;
        private readonly SimulationMode physicsMode;
        private readonly SimulationMode2D physics2DMode;
        private readonly bool runInBackground;

        // 与 renderScalePercent 对称；单独存放，因 Restore 需要访问可能为空的 URP 资产
        private readonly float? urpRenderScale;
        
        // 存放游戏运行状态
        private readonly bool? sceneManagerEnabled;
        /// <summary>
        /// A null flag means that singleton did not exist at capture time. Restore then leaves the
        /// component untouched, even if one exists later.
        /// </summary>
        private readonly bool? effectManagerEnabled;
        private readonly bool? playerEnabled;

        // 在 Apply() 之前调用
        public static QualityBackup Capture() => new QualityBackup(
            QualitySettings.vSyncCount,
            Application.targetFrameRate,
            QualitySettings.shadows,
            Physics.simulationMode,
            Physics2D.simulationMode,
            Application.runInBackground,
            (GraphicsSettings.currentRenderPipeline as UniversalRenderPipelineAsset)?.renderScale,
            PersistentSingleton<POBSceneManager>.Instance != null
                ? PersistentSingleton<POBSceneManager>.Instance.enabled
                : (bool?)null,
            PersistentSingleton<EffectManager>.Instance != null
                ? PersistentSingleton<EffectManager>.Instance.enabled
                : (bool?)null,
            PersistentSingleton<Player>.Instance != null
                ? PersistentSingleton<Player>.Instance.enabled
                : (bool?)null);

        private QualityBackup(int v, int fps, ShadowQuality sh, SimulationMode phyMode, SimulationMode2D phy2DMode,
            bool runBg, float? renderScale, bool? sceneMgr, bool? fxMgr, bool? player)
        {
            vSync = v;
            targetFps = fps;
            shadows = sh;
            physicsMode = phyMode;
            physics2DMode = phy2DMode;
            runInBackground = runBg;
            urpRenderScale = renderScale;
            sceneManagerEnabled = sceneMgr;
            effectManagerEnabled = fxMgr;
            playerEnabled = player;
        }

        // 退出时调用
        public void Restore()
        {
            QualitySettings.vSyncCount = vSync;
            Application.targetFrameRate = targetFps;
            QualitySettings.shadows = shadows;
            Application.runInBackground = runInBackground;
            var urp = GraphicsSettings.currentRenderPipeline as UniversalRenderPipelineAsset;
            // Render scale is restored only when it was captured and a URP asset is still active.
            if (urpRenderScale.HasValue && urp != null) urp.renderScale = urpRenderScale.Value;
            Physics.simulationMode = physicsMode;
            Physics2D.simulationMode = physics2DMode;
            if (sceneManagerEnabled.HasValue && PersistentSingleton<POBSceneManager>.Instance != null)
                PersistentSingleton<POBSceneManager>.Instance.enabled = sceneManagerEnabled.Value;
            if (effectManagerEnabled.HasValue && PersistentSingleton<EffectManager>.Instance != null)
                PersistentSingleton<EffectManager>.Instance.enabled = effectManagerEnabled.Value;
            if (playerEnabled.HasValue && PersistentSingleton<Player>.Instance != null)
                PersistentSingleton<Player>.Instance.enabled = playerEnabled.Value;
        }
    }
}
