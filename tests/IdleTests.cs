/*
 * Tests idle mode: IdleFormula's cycle payouts under a settable clock and grant function, merging
 * an idle reward into the current save slot, and IdleModeController with wallpaper mode and theme
 * backgrounds. Static hooks such as IdleFormula.Clock and GrantFunc, IdleModeController.Loader and
 * WallpaperManager's backends are swapped for in-memory fakes and put back in finally blocks,
 * since they outlast each test. Desktop stands in for the Win32 calls the wallpaper manager makes,
 * keeping windows in a list whose handles are index plus one; Tray records the tray icon. Several
 * tests run inside SaveTests.InFreshDataFolder and borrow helpers from EntityTests and
 * ConsoleCommandTests.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Cysharp.Threading.Tasks;
using DALROVO;
using TALVOLIX;
using TALVOLIX.Wallpaper;
using TelnoLio.UI.Toast;
using UnityEngine;
using Xunit;

namespace Tests
{
    // IdleFormula as IdleModeController runs it: Enter starts the session and binds the slot, each Update ticks it.
    public class IdleTests
    {
        /// <summary>
        /// A clock whose time the test sets directly; Tick moves it.
        /// </summary>
        private sealed class Clock : IClock
        {
            public DateTime UtcNow { get; set; }
        }

        [Fact]
        public void AnIdleSessionPaysWholeCyclesUpToItsCapAndRetriesARefusedGrant()
        {
            var start = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            var clock = new Clock { UtcNow = start };
            var theme = ScriptableObject.CreateInstance<IdleTheme>();
            // A 300 s cap with 60 s cycles allows at most 5 paid cycles per session.
            theme.maxIdleSeconds = 300f;
            // The first two entries share the default resource type and are paid together as 5 + 3
            // = 8 per cycle; the zero-amount Coin entry never appears in the payouts.
            theme.rewardsPerCycle = new List<IdleRewardEntry>
            {
                new IdleRewardEntry { amount = 5 }, new IdleRewardEntry { amount = 3 },
                new IdleRewardEntry { resourceType = ResourceType.Coin, amount = 0 },
            };
            var paid = new List<string>();
            var accept = true;
            // The current hooks are saved so the finally block can restore them.
            var (previousClock, previousGrant) = (IdleFormula.Clock, IdleFormula.GrantFunc);
            IdleFormula.Clock = clock;
            // The grant records payouts only while accept is true and returns accept, so setting
            // it false stands for a refused grant.
            IdleFormula.GrantFunc = rewards =>
            {
                foreach (var reward in rewards) if (accept) paid.Add(reward.Key + "+" + reward.Value);
                return accept;
            };
            // Tick takes seconds since the start, not a step, so repeating a value adds no time.
            void Tick(double seconds) { clock.UtcNow = start.AddSeconds(seconds); IdleFormula.TickAndGrant(); }
            try
            {
                // The session start is pinned to the clock's start, so Tick's argument is the
                // elapsed time.
                IdleFormula.EnterTime = clock.UtcNow;
                IdleFormula.Profile = theme;
                IdleFormula.ResetSession();
                IdleFormula.BindRewardTarget(2, new Dictionary<ResourceType, int>());
                // 150 s holds two whole 60 s cycles: 2 × 8 = 16.
                Tick(150);
                // The same time again brings no new whole cycle, so nothing is paid.
                Tick(150);
                Tick(180);       // the 30 s left over make a third 60 s cycle
                accept = false;
                // 240 s completes a fourth cycle, but the grant is refused and nothing is
                // recorded.
                Tick(240);
                accept = true;
                Tick(5 * 3600);  // the refused cycle is paid, then the cap of 5 cycles holds
                // Six hours still gives at most 5 cycles, all paid already, so nothing more is
                // recorded.
                Tick(6 * 3600);
                // Totals: 16 + 8 + 16 = 40, five cycles of 8, with the refused fourth cycle
                // included in the third payout.
                Assert.Equal(new[] { "BloodSample+16", "BloodSample+8", "BloodSample+16" }, paid);
                Assert.Equal(40, IdleFormula.GetGranted(ResourceType.BloodSample));
                // The elapsed time follows the clock past the 300 s cap; only the payouts stop at
                // it.
                Assert.Equal(TimeSpan.FromHours(6), IdleFormula.GetSessionElapsed());

                // A clock set back restarts the session; without a slot nothing is paid.
                Tick(0);
                Assert.Equal(TimeSpan.Zero, IdleFormula.GetSessionElapsed());
                IdleFormula.ResetSession();
                IdleFormula.ClearRewardTarget();
                // With the reward target cleared, an hour of idling records nothing, so the count
                // stays at the three earlier payouts.
                Tick(3600);
                Assert.Equal(3, paid.Count);
            }
            finally
            {
                (IdleFormula.Clock, IdleFormula.GrantFunc) = (previousClock, previousGrant);
                // The target and profile are cleared so later tests start without them.
                IdleFormula.ClearRewardTarget();
                IdleFormula.Profile = null;
            }
        }

        [Fact]
        public void AnIdleRewardMergedIntoTheCurrentSlotKeepsTheResourcesSpentButNotYetSaved() => SaveTests.InFreshDataFolder(_ =>
        {
            // 100 coins are written and flushed to the slot.
            SaveUtilities.AddPermKeyAndFlush(SaveUtilities.ResourcesKey, new Dictionary<ResourceType, int> { [ResourceType.Coin] = 100 });
            SaveUtilities.AddPermKey(SaveUtilities.ResourcesKey, new Dictionary<ResourceType, int> { [ResourceType.Coin] = 40 });   // spent, not flushed yet
            // The merge starts from the unflushed 40, not the stored 100: 40 + 5 = 45.
            Assert.True(SaveUtilities.TryMergeResourcesIntoSlot(SaveUtilities.CurrentSlotIndex, new Dictionary<ResourceType, int> { [ResourceType.Coin] = 5 }, out var merged));
            Assert.Equal(45, merged[ResourceType.Coin]);
            SaveUtilities.SaveGameAndFlush();
            // Loading straight from the slot settings shows the merged 45 was written.
            Assert.Equal(45, ES3Compat.Load(SaveUtilities.ResourcesKey, new Dictionary<ResourceType, int>(), SaveUtilities.SlotSettings)[ResourceType.Coin]);
        });

        // Wallpaper mode as the user asks for it on the console, with the idle controller as the idle scene holds it.
        // This player has no Windows desktop: the manager says so, and the controller rolls idle mode back and alerts.
        [Fact]
        public void WithoutAWindowsDesktopWallpaperModeIsReportedAndIdleModeRollsBack() => SaveTests.InFreshDataFolder(_ =>
        {
            // Toasts are cleared before and after so the single-toast check counts only this
            // test's alert.
            Toast.ClearAll();
            var profile = ScriptableObject.CreateInstance<IdleProfile>();
            var theme = ScriptableObject.CreateInstance<IdleTheme>();
            // The theme gets a vision config holding one default RoomVisionSettings entry.
            theme.visionConfig = EntityTests.Set(ScriptableObject.CreateInstance<RoomVisionConfig>(), ("RoomVisionSettings", new[] { new RoomVisionSettings() }));
            profile.themes.Add(theme);
            profile.InitializeCurrent();
            // A Blit is set as the TransitionFeature of the loaded assets and cleared again in the
            // finally block.
            EntityTests.Set(ConfigLoadSingleton<LoadAssets>.Current, ("TransitionFeature", ScriptableObject.CreateInstance<Blit>()));
            new GameObject("Effects").AddComponent<EffectManager>();
            var idle = new GameObject("IdleMode").AddComponent<IdleModeController>();
            // The frame rate is read first so the assert can show that rolling back restored it.
            var frameRate = Application.targetFrameRate;
            try
            {
                // Capture collects the log written while the console command asks for wallpaper
                // mode and one second of engine time runs.
                var log = ConsoleCommandTests.Capture(() => { Start.Program.Execute("pob-idle-enter true"); EngineLoop.Run(1f); });
                Assert.Contains("[Wallpaper] Attach failed: this player has no Windows desktop to host the window", log);
                Assert.Contains("[IdleMode] Wallpaper attach failed, rolling back idle mode", log);
                // After the rollback the controller is idle, the frame rate is what it was, and no
                // wallpaper is attached.
                Assert.Equal((IdleModeController.LifecycleState.Idle, frameRate, false), (idle.State, Application.targetFrameRate, WallpaperManager.IsAttached));
                Assert.Single(Toast.Active);
            }
            finally
            {
                Toast.ClearAll();
                IdleFormula.Profile = null;
                // InitializeCurrent set the profile singleton's Current, so it is set back to null
                // by reflection.
                typeof(ConfigInitSingleton<IdleProfile>).GetProperty("Current").SetValue(null, null);
                EntityTests.Set(ConfigLoadSingleton<LoadAssets>.Current, ("TransitionFeature", null));
            }
        });

        // Theme backgrounds as the loader hands them out: each load ends when the test ends it, and a
        // loaded prefab is held until it is released.
        private sealed class Backgrounds : IIdleBackgroundLoader
        {
            /// <summary>
            /// One completion source per load request, in request order, so a test finishes each
            /// load by its index.
            /// </summary>
            public readonly List<UniTaskCompletionSource<GameObject>> Loads = new List<UniTaskCompletionSource<GameObject>>();
            public readonly List<GameObject> Held = new List<GameObject>();
            public UniTask<GameObject> LoadBackgroundPrefabAsync(IdleTheme theme, CancellationToken ct)
            {
                Loads.Add(new UniTaskCompletionSource<GameObject>());
                return Loads[^1].Task;
            }
            /// <summary>
            /// Makes a prefab, marks it held and resolves the chosen load with it.
            /// </summary>
            public void Finish(int load, string name)
            {
                var prefab = new GameObject(name);
                Held.Add(prefab);
                Loads[load].TrySetResult(prefab);
            }
            /// <summary>
            /// Releasing removes the prefab from Held, so an empty list means every finished
            /// background was released.
            /// </summary>
            public void ReleasePrefab(GameObject prefab) => Held.Remove(prefab);
        }

        // Two theme switches while the first one's background still loads, that load ending last: it
        // is released, and the newer background is released when idle mode ends.
        [Fact]
        public void ABackgroundLoadOutlivedByANewerThemeSwitchLeavesNothingHeldWhenIdleModeEnds() => SaveTests.InFreshDataFolder(_ =>
        {
            var profile = ScriptableObject.CreateInstance<IdleProfile>();
            // Two themes let SelectTheme switch back and forth.
            for (var i = 0; i < 2; i++)
            {
                var theme = ScriptableObject.CreateInstance<IdleTheme>();
                theme.visionConfig = EntityTests.Set(ScriptableObject.CreateInstance<RoomVisionConfig>(), ("RoomVisionSettings", new[] { new RoomVisionSettings() }));
                profile.themes.Add(theme);
            }
            profile.InitializeCurrent();
            EntityTests.Set(ConfigLoadSingleton<LoadAssets>.Current, ("TransitionFeature", ScriptableObject.CreateInstance<Blit>()));
            new GameObject("Effects").AddComponent<EffectManager>();
            var idle = new GameObject("IdleMode").AddComponent<IdleModeController>();
            // The real loader is saved and restored in the finally block.
            var (loader, backgrounds) = (IdleModeController.Loader, new Backgrounds());
            IdleModeController.Loader = backgrounds;
            try
            {
                // Entering starts load 0.
                idle.Enter(false);
                EngineLoop.Run(0.5f);
                // Load 0 finishes, giving the first theme its background.
                backgrounds.Finish(0, "First");
                EngineLoop.Run(0.5f);
                Assert.True(idle.IsActive);
                // Switching to theme 1 starts load 1.
                idle.SelectTheme(1);
                EngineLoop.Run(0.5f);
                // Switching back to theme 0 starts load 2 while load 1 is still open.
                idle.SelectTheme(0);
                EngineLoop.Run(0.5f);
                // The newest load ends before the older one, so the outdated result arrives last.
                backgrounds.Finish(2, "Newer");
                backgrounds.Finish(1, "Older");
                EngineLoop.Run(0.5f);
                // Only the newest background is still held; the first and the outdated one were
                // released.
                Assert.Equal(new[] { "Newer" }, backgrounds.Held.Select(prefab => prefab.name));
                // Object.Destroy takes effect at the end of a frame, so one engine tick runs it
                // before the check.
                UnityEngine.Object.Destroy(idle.gameObject);
                EngineLoop.Tick();
                Assert.Empty(backgrounds.Held);
            }
            finally
            {
                IdleModeController.Loader = loader;
                // A destroyed Unity object tests false, so this destroys the controller only if
                // the test stopped before doing so.
                if (idle) UnityEngine.Object.Destroy(idle.gameObject);
                EngineLoop.Tick();
                Toast.ClearAll();
                IdleFormula.Profile = null;
                typeof(ConfigInitSingleton<IdleProfile>).GetProperty("Current").SetValue(null, null);
                EntityTests.Set(ConfigLoadSingleton<LoadAssets>.Current, ("TransitionFeature", null));
            }
        });

        // A Windows desktop in memory, as the manager reaches it through the backend: windows top
        // to bottom (handle = place + 1), screen rectangles, one monitor.
        private sealed class Desktop : IWin32WallpaperBackend
        {
            /// <summary>
            /// A window starts shown with command 1 and alive.
            /// </summary>
            public sealed class Window { public string Class; public IntPtr Parent, Style; public RectInt Rect; public int Show = 1; public uint Process; public bool Alive = true; }
            public readonly List<Window> Windows = new List<Window>();
            /// <summary>
            /// The single monitor every MonitorFromWindow call resolves to.
            /// </summary>
            public static readonly RectInt Monitor = new RectInt(0, 0, 2560, 1440);
            /// <summary>
            /// Handle n is Windows[n - 1], so handle 0 names no window.
            /// </summary>
            public Window this[IntPtr handle] => Windows[(int)handle - 1];

            public IntPtr Add(string className, RectInt rect, IntPtr parent = default, int style = 0, uint process = 0)
            {
                Windows.Add(new Window { Class = className, Rect = rect, Parent = parent, Style = (IntPtr)style, Process = process });
                // The count after adding is the new window's index plus one, which is its handle.
                return (IntPtr)Windows.Count;
            }

            public IntPtr FindWindow(string className, string windowName) => FindWindowEx(IntPtr.Zero, IntPtr.Zero, className, windowName);
            public IntPtr FindWindowEx(IntPtr parent, IntPtr childAfter, string className, string windowName) =>
                (IntPtr)(Windows.FindIndex((int)childAfter, w => w.Alive && w.Parent == parent && w.Class == className) + 1);
            /// <summary>
            /// Every message reports success with a result of 1.
            /// </summary>
            public IntPtr SendMessageTimeout(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam, uint flags, uint timeout, out IntPtr result) => result = (IntPtr)1;
            public bool EnumWindows(Func<IntPtr, IntPtr, bool> callback, IntPtr lParam)
            {
                for (var i = 0; i < Windows.Count; i++)
                    if (Windows[i].Alive && Windows[i].Parent == IntPtr.Zero && !callback((IntPtr)(i + 1), lParam)) return false;
                return true;
            }
            public string GetClassName(IntPtr hWnd) => this[hWnd].Class;
            public IntPtr SetParent(IntPtr hWndChild, IntPtr hWndNewParent)
            {
                var previous = this[hWndChild].Parent;
                this[hWndChild].Parent = hWndNewParent;
                return previous == IntPtr.Zero ? (IntPtr)(-1) : previous;   // a top-level window's parent is the desktop
            }
            public IntPtr GetParent(IntPtr hWnd) => this[hWnd].Parent;
            public IntPtr GetWindowLong(IntPtr hWnd, int nIndex) => this[hWnd].Style;
            public IntPtr SetWindowLong(IntPtr hWnd, int nIndex, IntPtr value) { var old = this[hWnd].Style; this[hWnd].Style = value; return old; }
            public bool SetWindowPos(IntPtr hWnd, IntPtr insertAfter, int x, int y, int width, int height, uint flags)
            {
                var origin = Vector2Int.zero;
                // A child's position is relative to its parent, so the parent's screen origin is
                // added to x and y.
                if (this[hWnd].Parent != IntPtr.Zero) ClientToScreen(this[hWnd].Parent, ref origin);
                this[hWnd].Rect = new RectInt(origin.x + x, origin.y + y, width, height);
                return true;
            }
            public bool ShowWindow(IntPtr hWnd, int showCommand) { this[hWnd].Show = showCommand; return true; }
            public bool TryGetWindowRect(IntPtr hWnd, out RectInt rect) { rect = this[hWnd].Rect; return true; }
            public bool TryGetWindowPlacement(IntPtr hWnd, out WindowPlacementDiagnostic placement)
            {
                placement = new WindowPlacementDiagnostic(this[hWnd].Show, this[hWnd].Rect);
                return true;
            }
            public bool IsWindow(IntPtr hWnd) => this[hWnd].Alive;
            public IntPtr MonitorFromWindow(IntPtr hWnd, int flags) => (IntPtr)1;
            public bool TryGetMonitorRect(IntPtr monitor, out RectInt rect) { rect = Monitor; return true; }
            /// <summary>
            /// Converts by adding the window's own rectangle position to the point.
            /// </summary>
            public bool ClientToScreen(IntPtr hWnd, ref Vector2Int point) { point += this[hWnd].Rect.position; return true; }
            public uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId) { processId = this[hWnd].Process; return 1; }
            public int GetLastError() => 1168;   // ERROR_NOT_FOUND

            /// <summary>
            /// These calls throw, so a test fails if the manager reaches any of them on the paths
            /// it runs.
            /// </summary>
            public IntPtr SendMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam) => throw new NotSupportedException();
            public IntPtr GetAncestor(IntPtr hWnd, uint flags) => throw new NotSupportedException();
            public IntPtr GetWindow(IntPtr hWnd, uint command) => throw new NotSupportedException();
            public bool MoveWindow(IntPtr hWnd, int x, int y, int width, int height, bool repaint) => throw new NotSupportedException();
            public bool TryGetClientRect(IntPtr hWnd, out RectInt rect) => throw new NotSupportedException();
            public bool AdjustWindowRectEx(ref RectInt rect, int style, bool hasMenu, int exStyle) => throw new NotSupportedException();
            public bool IsWindowVisible(IntPtr hWnd) => throw new NotSupportedException();
            public IntPtr GetForegroundWindow() => throw new NotSupportedException();
            public uint GetWindowThreadProcessId(IntPtr hWnd) => throw new NotSupportedException();
            public bool AttachThreadInput(uint idAttach, uint idAttachTo, bool attach) => throw new NotSupportedException();
            public bool SetForegroundWindow(IntPtr hWnd) => throw new NotSupportedException();
            public IntPtr SetActiveWindow(IntPtr hWnd) => throw new NotSupportedException();
            public IntPtr SetFocus(IntPtr hWnd) => throw new NotSupportedException();
        }

        /// <summary>
        /// Records the window and left-click action passed to Show, so a test can click the tray
        /// icon by calling Click; the double-click action is not kept.
        /// </summary>
        private sealed class Tray : IWallpaperTrayBackend
        {
            public IntPtr Window;
            public Action Click;
            public bool IsShowing { get; private set; }
            public bool Show(IntPtr unityWindow, string tooltip, Action onLeftClick, Action onDoubleClick)
            {
                (Window, Click, IsShowing) = (unityWindow, onLeftClick, true);
                return true;
            }
            public void Hide() => IsShowing = false;
        }

        [Fact]
        public void WallpaperModeHostsThePlayerWindowInTheDesktopLayerAndPutsItBackAsItWas()
        {
            // The layer spans the virtual screen, whose origin lies left of the player's monitor.
            var screen = new RectInt(-1920, 0, 4480, 1440);
            var desktop = new Desktop();
            desktop.Add("UnityWndClass", new RectInt(0, 0, 800, 600));   // another program's player
            // Only the process id sets this player window apart from the other one with the same
            // class name.
            var player = desktop.Add("UnityWndClass", new RectInt(100, 80, 1280, 720), style: 0x10CF0000,
                process: (uint)Environment.ProcessId);
            // This top-level window hosts the icon view, which is added as its child just below.
            var icons = desktop.Add("WorkerW", screen);
            desktop.Add("SHELLDLL_DefView", screen, icons);
            // The next top-level window of the same class, holding no icon view, is the layer the
            // player window must join.
            var layer = desktop.Add("WorkerW", screen);
            desktop.Add("Progman", screen);
            var (window, tray, changes, exits) = (desktop[player], new Tray(), new List<bool>(), new List<bool>());
            var handled = true;
            // The current backends and exit handler are saved and restored in the finally block.
            var previous = (WallpaperManager.Backend, WallpaperManager.TrayBackend, WallpaperManager.TrayExitRequestHandler);
            (WallpaperManager.Backend, WallpaperManager.TrayBackend) = (desktop, tray);
            // Each exit request records the current handled value and returns it; true means the
            // controller takes the request.
            WallpaperManager.TrayExitRequestHandler = () => { exits.Add(handled); return handled; };
            // Each change of the attached state is recorded.
            WallpaperManager.OnAttachedChanged += changes.Add;
            try
            {
                Assert.True(WallpaperManager.Attach());
                // A second attach while attached still succeeds, and no second change is recorded:
                // six changes for three attach and detach pairs.
                Assert.True(WallpaperManager.Attach());
                Assert.Equal((layer, 0x50000000, Desktop.Monitor), (window.Parent, (int)window.Style, window.Rect));   // a visible frameless child
                Assert.Equal((true, player), (tray.IsShowing, tray.Window));
                tray.Click();
                Assert.True(WallpaperManager.IsAttached);   // the controller took the request and leaves in its own time
                window.Rect = new RectInt(5, 5, 10, 10);
                // A tick puts the moved window back over the whole monitor.
                WallpaperManager.Tick();
                Assert.Equal(Desktop.Monitor, window.Rect);

                WallpaperManager.Detach();
                // Detaching restores the parent, style, rectangle and show state the window had
                // and hides the tray icon.
                Assert.Equal((IntPtr.Zero, 0x10CF0000, new RectInt(100, 80, 1280, 720), 1, false),
                    (window.Parent, (int)window.Style, window.Rect, window.Show, tray.IsShowing));

                // A request nobody takes detaches at once; so does a tick once the shell's layer is gone.
                handled = false;
                WallpaperManager.Attach();
                tray.Click();
                // With handled false the click detaches at once.
                Assert.Equal(IntPtr.Zero, window.Parent);
                WallpaperManager.Attach();
                // Marking the layer dead means it is no longer found as a window, so the next tick
                // detaches.
                desktop[layer].Alive = false;
                WallpaperManager.Tick();
                Assert.Equal((IntPtr.Zero, 0x10CF0000, false), (window.Parent, (int)window.Style, WallpaperManager.IsAttached));
                // Three attach and detach pairs give six alternating changes.
                Assert.Equal(new[] { true, false, true, false, true, false }, changes);
                // The first click was handled and the second was not.
                Assert.Equal(new[] { true, false }, exits);

                // With no layer behind the icons nothing changes, and the failure gives the error and placement.
                var log = ConsoleCommandTests.Capture(() => Assert.False(WallpaperManager.Attach()));
                Assert.Contains("no wallpaper layer behind the desktop icons (error 1168, window placement show=1 normal=(x:100, y:80, width:1280, height:720))", log);
                // The failed attach records no change and shows no tray icon.
                Assert.Equal((IntPtr.Zero, 6, false), (window.Parent, changes.Count, tray.IsShowing));
            }
            finally
            {
                // Detaching again and removing the handler keep the static manager from carrying
                // this test's state into others.
                WallpaperManager.Detach();
                WallpaperManager.OnAttachedChanged -= changes.Add;
                (WallpaperManager.Backend, WallpaperManager.TrayBackend, WallpaperManager.TrayExitRequestHandler) = previous;
            }
        }
    }
}
