/*
 * Shows a damage-free preview of attack telegraph shapes (closed cone, open cone, band, circle)
 * attached to the player, either rotating through all four or replaying one every 4 gameplay
 * seconds, and ending after 48. StartPreview checks the runtime, the config and the pool, spawns a
 * pooled AttackTelegraph, and only then stops any running preview and attaches a new component,
 * which it publishes through Current. Each sample calls Begin on the view and records its lease
 * version. Update and UpdateGeometry check that lease, so a view the pool has recycled is never
 * driven. Scene changes, room exit, restart events, disable and destroy all stop the preview and
 * return the view to the pool.
 */
using DALROVO.AssetsSystem;
using DALROVO.CoreSystem;
using DALROVO.FSMSystem;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace DALROVO
{
    /// <summary>Console-gated visual review of FSM mechanism telegraphs.</summary>
    internal sealed class AttackTelegraphPreview : MonoBehaviour
    {
        private AttackTelegraph view; private AttackTelegraphConfig settings; private Transform anchor; private IGameplayClock clock;
        private const float SampleSeconds = 4f, LifetimeSeconds = 48f; private int lease, selection, sample = -1; private float elapsed; private System.Action updateGeometry;
        internal static AttackTelegraphPreview Current { get; private set; }
        /// <summary>
        /// Maps a console argument to a selection: -1 rotates through all shapes, 0 to 3 fix one
        /// shape, and null or unknown text gives -2 and false. For example "Band" lowercases to
        /// "band" and gives 2.
        /// </summary>
        internal static bool TryResolveSelection(string value, out int result)
        {
            result = value?.ToLowerInvariant() switch { "all" => -1, "cone" => 0, "cone-open" => 1, "band" => 2, "circle" => 3, _ => -2 };
            return result >= -1;
        }
        internal static string StartPreview(int selected)
        {
            // Each guard returns a message instead of throwing, and none of them touches a preview
            // that is already running.
            if (!Application.isPlaying || !Player.Instance || !Player.Instance.IsGameplayRuntimeActive) return "请进入游戏房间后预览范围；预览不产生伤害。";
            var settings = ConfigLoadSingleton<AttackTelegraphConfig>.Current;
            if (!settings || !settings.IsReady || !AssetsManager.Instance) return "预警配置或对象池未就绪；当前预览保持不变。";
            if (selected < -1 || selected > 3) return "未知范围形状；当前预览保持不变。";
            // The spawn comes before StopCurrent, so a failed spawn leaves the previous preview
            // running.
            var view = AssetsManager.Spawn<AttackTelegraph>(settings.Prefab, Player.Instance.transform);
            if (!view) return "未能取得预警样机；当前预览保持不变。";
            StopCurrent();
            var run = Player.Instance.gameObject.AddComponent<AttackTelegraphPreview>();
            run.settings = settings; run.anchor = Player.Instance.transform; run.clock = GameplayClock.Global; run.selection = selected; run.view = view;
            // The delegate is created once and stored, so every sample hands the view the same
            // instance. In rotation mode the first sample is the closed cone.
            run.updateGeometry = run.UpdateGeometry; Current = run; run.BeginSample(selected < 0 ? 0 : selected);
            return FullscreenPreviewLauncher.CompletePreparation(
                "无伤害范围样机已启动（合成尺寸，不是当前攻击范围）；" +
                (selected < 0 ? "每4秒轮换：闭合扇形 → 渐隐扇形 → 带状 → 圆形。" : "每4秒重播当前形状。") +
                "跟随角色，48个玩法秒后自动结束；pob-telegraph-preview stop 关闭，可直接输入另一形状切换。圆形仅为渲染样机。 ");
        }
        internal static void StopCurrent() { if (Current) Current.Stop(); }
        private void OnEnable()
        {
            SceneManager.activeSceneChanged += SceneChanged; POBSceneManager.OnExitRoom += Stop; BaseEvent<RestartGameEvent>.Register(Stop);
        }
        private void OnDisable()
        {
            SceneManager.activeSceneChanged -= SceneChanged; POBSceneManager.OnExitRoom -= Stop; BaseEvent<RestartGameEvent>.Unregister(Stop); Cleanup();
        }
        private void OnDestroy() => Cleanup();
        private void SceneChanged(Scene previous, Scene next) => Stop();
        private void Update()
        {
            if (!view) return;
            // Pooled AttackTelegraph instances stay alive while inactive. A retired lease must not keep
            // Update reading its mutable clock/config references; the presentation also validates its lease.
            if (!anchor || !Player.Instance || !Player.Instance.IsGameplayRuntimeActive || !view.IsLeaseCurrent(lease)) { Stop(); return; }
            // The sample index is the number of whole 4-second periods elapsed. For example, at
            // 3.9 s plus a 0.2 s delta, before is 0 and now is 1, so the rotation moves to the
            // open cone. A negative delta is clamped so time never runs backwards.
            int before = Mathf.FloorToInt(elapsed / SampleSeconds); elapsed += Mathf.Max(0f, clock.DeltaTime);
            // 48 seconds is 12 samples, which is three full rotations of four shapes.
            if (elapsed >= LifetimeSeconds) { Stop(); return; }
            int now = Mathf.FloorToInt(elapsed / SampleSeconds); if (now != before) BeginSample(selection < 0 ? now % 4 : selection);
        }
        private void BeginSample(int index)
        {
            // The lease is read after Begin, so later checks compare against the version this
            // Begin left on the view.
            sample = index; view.Begin(clock, settings, AttackTelegraphOverrides.ResolveStyle(settings)); lease = view.LeaseVersion;
            view.SetGeometryUpdater(updateGeometry);
            // Preview owns lifecycle and motion; it must not touch gameplay velocity or collision state.
            UpdateGeometry();
        }
        private void UpdateGeometry()
        {
            if (!anchor || !view || !view.IsLeaseCurrent(lease)) return;
            // The apex sits 1.2 units above the anchor, flattened to z = 0. The direction swings
            // up to 12 degrees either side of +x about the z axis, following sin(elapsed * 0.65).
            Vector3 apex = anchor.position + Vector3.up * 1.2f, direction = Quaternion.Euler(0f, 0f, Mathf.Sin(elapsed * 0.65f) * 12f) * Vector3.right; apex.z = 0f;
            // Samples 0 and 1 both draw a cone of length 5 and 60 degrees, and the flag is true
            // only for sample 1. Anything above 2 falls through to the circle.
            if (sample <= 1) view.SetCone(apex + direction * 0.8f, direction, 5f, 60f, sample == 1);
            else if (sample == 2) view.SetBand(apex + direction * 0.8f, apex + direction * 5.8f, 1.4f);
            else view.SetCircle(apex + direction * 3f, 1.65f);
        }
        private void Stop() { Cleanup(); Destroy(this); }
        private void Cleanup()
        {
            // The view is nulled first, so Cleanup called again from Stop, OnDisable and OnDestroy
            // returns it to the pool at most once. Current is cleared only if it still points at
            // this instance.
            AttackTelegraph v = view; view = null; if (Current == this) Current = null;
            // If the lease has moved on, the pooled object now belongs to another user and is left
            // untouched.
            if (!v || !v.IsLeaseCurrent(lease)) return;
            v.Clear(); AssetsManager.ReturnObjectToPool(v.gameObject, false, true);
        }
    }
}
