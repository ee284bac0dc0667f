/*
 * Keeps a stack of open UI panels and a registry of panel instances by key, loading panel prefabs
 * through the UI panel config and creating them under the screen or overlay roots. Startup creates
 * only the start panel shell; LoadDeferredPanelsAsync then loads the gameplay HUD and the
 * configured Singleton, Screen and Overlay entries, while EnsureRegisteredPanelAsync loads one key
 * and shares a single in-flight load per key. Prefabs are created under an inactive staging root,
 * so their panels stay inactive until initialised and registered. Opening pushes onto the stack,
 * pauses the previous top and swaps backgrounds, then recomputes game state, time scale,
 * navigation and the resource bar from the new top; closing pops and reverses this. The stack and
 * registry are static, so every instance of the class shares them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using UnityEngine;
using UnityEngine.UI;
using MoreMountains.Feedbacks;
using MoreMountains.Tools;
using DG.Tweening;
using DG.Tweening.Core;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using Cysharp.Threading.Tasks;
using DALROVO.Extraction;

namespace DALROVO
{
  public class PanelManager : MonoSingleton<PanelManager>
  {
      /// <summary>
      /// Open panels, with the top as the current panel.
      /// </summary>
      private static readonly Stack<BasePanel> panelStack = new Stack<BasePanel>();
      /// <summary>
      /// Maps a panel key to its live instance; registering the same key again replaces the earlier
      /// panel after a warning.
      /// </summary>
      private static readonly Dictionary<POBPanelKey, BasePanel> registerPanels = new Dictionary<POBPanelKey, BasePanel>();
      /// <summary>
      /// In-flight single-key loads, so concurrent requests for one key await the same AsyncLazy;
      /// each entry is removed once its load finishes or throws.
      /// </summary>
      private readonly Dictionary<POBPanelKey, AsyncLazy<bool>> targetedPanelLoads = new Dictionary<POBPanelKey, AsyncLazy<bool>>();
      /// <summary>
      /// One inactive staging transform per target parent, reused while that staging object still
      /// exists.
      /// </summary>
      private readonly Dictionary<Transform, Transform> inactivePanelRegistrationRoots = new Dictionary<Transform, Transform>();

      [SerializeField]
      private RectTransform screenTransform, overlayTransform;
      [SerializeField]
      private GameObject navigatePanel;
      [SerializeField]
      private GameObject closeNavigateItem;
      [SerializeField]
      private GameObject helpInfoButton;
      [SerializeField]
      private PlayerResourceLayout panelResourceLayout;
      /// <summary>
      /// Background canvas groups by type; all are deactivated at init and later faded in or out by
      /// SwitchBackground.
      /// </summary>
      [SerializeField]
      private Dictionary<PanelBGType, CanvasGroup> uiBgCanvasGroup = new Dictionary<PanelBGType, CanvasGroup>();

      private static ButtonUIConfig buttonConfig => POBAssets.ButtonUIConfig;

      private static UIPanelConfig panelConfig => ConfigInitSingleton<UIPanelConfig>.Current;
      /// <summary>
      /// Set only after a deferred load runs to the end, so a load that throws can be retried.
      /// </summary>
      private bool deferredPanelsLoaded;
      /// <summary>
      /// Shared HUD load, reset to null when the load does not report ready so the next call tries
      /// again.
      /// </summary>
      private AsyncLazy gameplayHudLoad;
      /// <summary>
      /// Unscaled time of the last accepted inventory toggle.
      /// </summary>
      private float lastInventoryToggleTime;

      /// <summary>
      /// Null when no panel is open.
      /// </summary>
      public static BasePanel CurrentPanel => panelStack.Count > 0 ? panelStack.Peek() : null;

      public override UniTask InitAsync() => StartupLoadingProfiler.ProfileAsync("PanelManager", InitInternalAsync);

      private async UniTask InitInternalAsync()
      {
        // The canvas is handed to the camera manager before any panel is created.
        CameraManager.Instance.SetUICanvas(GetComponentInChildren<Canvas>());
        foreach (var group in uiBgCanvasGroup.Values)
          group.gameObject.SetActive(false);

        // Only the start panel shell is created here; other panels wait for
        // LoadDeferredPanelsAsync or a targeted load.
        await InstantiateStartPanelShellAsync();
        // Moves the navigation panel to last among its siblings so it draws over them.
        navigatePanel.transform.SetAsLastSibling();
        helpInfoButton.SetActive(false);
        panelResourceLayout?.SetVisible(false);
        screenTransform.UpdateLayout();
        overlayTransform.UpdateLayout();
        Canvas.ForceUpdateCanvases();
      }

      /// <summary>
      /// Creating the instance under an inactive parent keeps its panels from waking; every
      /// BasePanel in it is then switched off before the instance moves to its final parent, so the
      /// panel objects stay inactive there.
      /// </summary>
      private GameObject InstantiatePanelPrefabInactiveForRegistration(GameObject panelPrefab, Transform finalParent)
      {
        var registrationRoot = GetInactivePanelRegistrationRoot(finalParent);
        var instance = Instantiate(panelPrefab, registrationRoot);
        var panels = instance.GetComponentsInChildren<BasePanel>(true);
        for (int i = 0; i < panels.Length; i++)
          panels[i].gameObject.SetActive(false);

        // worldPositionStays is false, so the prefab keeps its local layout instead of the staging
        // root's world placement.
        instance.transform.SetParent(finalParent, false);
        return instance;
      }

      /// <summary>
      /// A null final parent falls back to this manager's transform as the key. A cached root that
      /// was destroyed fails Unity's null check, so a new one is built and overwrites the entry.
      /// </summary>
      private Transform GetInactivePanelRegistrationRoot(Transform finalParent)
      {
        var rootKey = finalParent ? finalParent : transform;
        if (inactivePanelRegistrationRoots.TryGetValue(rootKey, out var existingRoot) && existingRoot)
          return existingRoot;

        var rootObject = new GameObject("__PanelRegistrationStaging", typeof(RectTransform));
        var rootTransform = rootObject.transform;
        rootTransform.SetParent(rootKey, false);
        ConfigureInactivePanelRegistrationRoot(rootObject.GetComponent<RectTransform>());
        // Deactivated after parenting, so anything created under it starts inactive.
        rootObject.SetActive(false);
        inactivePanelRegistrationRoots[rootKey] = rootTransform;
        return rootTransform;
      }

      /// <summary>
      /// Resets the root to an identity local transform and, under a RectTransform parent,
      /// stretches it to span that parent with zero offsets.
      /// </summary>
      private static void ConfigureInactivePanelRegistrationRoot(RectTransform rect)
      {
        rect.localPosition = Vector3.zero;
        rect.localRotation = Quaternion.identity;
        rect.localScale = Vector3.one;
        // A parent without a RectTransform gets only the local transform reset.
        if (rect.parent is not RectTransform)
          return;

        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.offsetMin = Vector2.zero;
        rect.offsetMax = Vector2.zero;
        rect.pivot = new Vector2(0.5f, 0.5f);
      }

      /// <summary>
      /// Throws when the start panel prefab is missing, which fails InitAsync.
      /// </summary>
      private async UniTask InstantiateStartPanelShellAsync()
      {
        var startPanelPrefab = ConfigLoadSingleton<LoadAssets>.Current.StartPanelPrefab;
        if (!startPanelPrefab)
          throw new InvalidOperationException("[PanelManager] StartPanelPrefab is not assigned in LoadAssets.");

        var panelGo = InstantiatePanelPrefabInactiveForRegistration(startPanelPrefab, screenTransform);
        await InitAndRegisterPanelsAsync(panelGo.GetComponentsInChildren<BasePanel>(true));
      }

      /// <summary>
      /// Panels already registered are skipped entry by entry, so a second call after a thrown load
      /// only creates the rest.
      /// </summary>
      public async UniTask LoadDeferredPanelsAsync()
      {
        if (deferredPanelsLoaded)
          return;

        var config = panelConfig;
        if (!config)
          throw new InvalidOperationException("[PanelManager] UIPanelConfig is not loaded before deferred panels.");

        // The HUD loads first; if it fails, its lazy resets but this method carries on.
        await EnsureGameplayHudAsync();

        // Entries load one at a time in Singleton, Screen, Overlay order. An entry that fails to
        // load is skipped, while an exception stops the loop and leaves deferredPanelsLoaded
        // false. Singleton entries get a null parent and end at the scene root.
        foreach (var entry in config.GetPanelEntries(UIPanelParentType.Singleton))
          await TryInstantiatePanelEntryAsync(config, entry);

        foreach (var entry in config.GetPanelEntries(UIPanelParentType.Screen))
          await TryInstantiatePanelEntryAsync(config, entry);

        foreach (var entry in config.GetPanelEntries(UIPanelParentType.Overlay))
          await TryInstantiatePanelEntryAsync(config, entry);

        deferredPanelsLoaded = true;
        navigatePanel.transform.SetAsLastSibling();
        helpInfoButton.SetActive(false);
        screenTransform.UpdateLayout();
        overlayTransform.UpdateLayout();
        Canvas.ForceUpdateCanvases();
      }

      /// <summary>
      /// Registered keys return true at once. StartPanel is never loaded here because it comes only
      /// from the startup shell. Other keys share one AsyncLazy per key, so concurrent callers get
      /// the same task.
      /// </summary>
      public UniTask<bool> EnsureRegisteredPanelAsync(POBPanelKey key)
      {
        if (registerPanels.ContainsKey(key))
          return UniTask.FromResult(true);

        if (key == POBPanelKey.StartPanel)
          return UniTask.FromResult(registerPanels.ContainsKey(key));

        if (!targetedPanelLoads.TryGetValue(key, out var loader))
        {
          // The guarded wrapper removes this entry when the load ends, so a call after a failure
          // starts a fresh load.
          loader = new AsyncLazy<bool>(() => EnsureRegisteredPanelGuardedAsync(key));
          targetedPanelLoads[key] = loader;
        }

        return loader.Task;
      }

      private async UniTask<bool> EnsureRegisteredPanelGuardedAsync(POBPanelKey key)
      {
        try
        {
          return await EnsureRegisteredPanelCoreAsync(key);
        }
        finally
        {
          targetedPanelLoads.Remove(key);
        }
      }

      /// <summary>
      /// UnRegisterPanel and an unloaded StartPanel return false without loading. Cancellation is
      /// checked only before and after the shared load; the load itself keeps running and still
      /// registers the panel.
      /// </summary>
      public async UniTask<bool> WarmupRegisteredPanelAsync(POBPanelKey key, CancellationToken cancellationToken = default)
      {
        if (key == POBPanelKey.UnRegisterPanel || key == POBPanelKey.StartPanel)
          return registerPanels.ContainsKey(key);

        if (registerPanels.ContainsKey(key))
          return true;

        cancellationToken.ThrowIfCancellationRequested();
        var loaded = await EnsureRegisteredPanelAsync(key);
        cancellationToken.ThrowIfCancellationRequested();
        return loaded && registerPanels.ContainsKey(key);
      }

      public bool TryGetRegisteredPanel(POBPanelKey key, out BasePanel panel)
      {
        return registerPanels.TryGetValue(key, out panel);
      }

      /// <summary>
      /// Loads supporting configs first: the feedback config for the bug report panel, otherwise
      /// the deferred startup configs. The registry is checked again after that await because the
      /// panel may have been registered meanwhile. A key with no config entry returns false unless
      /// it is already registered.
      /// </summary>
      private async UniTask<bool> EnsureRegisteredPanelCoreAsync(POBPanelKey key)
      {
        if (key == POBPanelKey.BugReportPanel)
          await POBAssets.EnsureFeedbackConfigAsync();
        else
          await POBAssets.LoadDeferredStartupConfigsAsync();

        if (registerPanels.ContainsKey(key))
          return true;

        var config = panelConfig;
        if (!config)
          throw new InvalidOperationException("[PanelManager] UIPanelConfig is not loaded before targeted panel load.");

        if (!config.TryGetPanelEntry(key, out var entry))
          return registerPanels.ContainsKey(key);

        return await TryInstantiatePanelEntryAsync(config, entry);
      }

      /// <summary>
      /// Returns whether the entry's key ends up registered. Null entries and UnRegisterPanel are
      /// rejected.
      /// </summary>
      private async UniTask<bool> TryInstantiatePanelEntryAsync(UIPanelConfig config, PanelPrefabEntry entry)
      {
        if (entry == null || entry.PanelKey == POBPanelKey.UnRegisterPanel)
          return false;

        if (registerPanels.ContainsKey(entry.PanelKey))
          return true;

        var load = await config.LoadPanelPrefabAsync(entry);
        if (!load.Succeeded)
          return false;

        // If the prefab holds any panel whose key is already registered, the handle is released
        // and nothing is created; the result then depends only on the entry's own key.
        if (ContainsRegisteredPanelKey(load.Prefab))
        {
          ReleasePanelPrefabLoad(load);
          return registerPanels.ContainsKey(entry.PanelKey);
        }

        var panelGo = InstantiatePanelPrefabInactiveForRegistration(load.Prefab, GetPanelParent(entry.ParentType));
        // The handle is released when this instance is destroyed, which ties the asset's lifetime
        // to the instance.
        AttachAddressableHandleLease(panelGo, load.Handle);
        var panels = panelGo.GetComponentsInChildren<BasePanel>(true);
        await InitAndRegisterPanelsAsync(panels);

        // False when none of the created panels carries the entry's key, even if other panels from
        // the prefab registered.
        return registerPanels.ContainsKey(entry.PanelKey);
      }

      /// <summary>
      /// One shared HUD load; it is cleared when the load throws or returns false, so later callers
      /// retry.
      /// </summary>
      public UniTask EnsureGameplayHudAsync()
      {
        gameplayHudLoad ??= new AsyncLazy(EnsureGameplayHudGuardedAsync);
        return gameplayHudLoad.Task;
      }

      private async UniTask EnsureGameplayHudGuardedAsync()
      {
        var ready = false;
        try
        {
          ready = await EnsureGameplayHudCoreAsync();
        }
        finally
        {
          if (!ready)
            gameplayHudLoad = null;
        }
      }

      private async UniTask<bool> EnsureGameplayHudCoreAsync()
      {
        // An existing HUD manager instance counts as ready, so no second HUD is created.
        if (POBHUDManager.Instance != null)
          return true;

        await POBAssets.LoadDeferredStartupConfigsAsync();
        var config = panelConfig;
        if (!config)
          throw new InvalidOperationException("[PanelManager] UIPanelConfig is not loaded before gameplay HUD load.");

        var load = await config.LoadHudPrefabAsync();
        if (!load.Succeeded)
          return false;

        // The HUD is created at the scene root, without the staging step used for panels.
        var hud = Instantiate(load.Prefab);
        AttachAddressableHandleLease(hud, load.Handle);
        LocalizedUIFontManager.ApplyTo(hud);
        return true;
      }

      /// <summary>
      /// Checks the prefab asset's own components before any instance exists; UnRegisterPanel keys
      /// are ignored.
      /// </summary>
      private static bool ContainsRegisteredPanelKey(GameObject panelPrefab)
      {
        return panelPrefab.GetComponentsInChildren<BasePanel>(true).Any(panel =>
          panel.PanelKey != POBPanelKey.UnRegisterPanel && registerPanels.ContainsKey(panel.PanelKey));
      }

      /// <summary>
      /// Singleton and any other type map to null, which leaves the panel at the scene root after
      /// staging under this manager.
      /// </summary>
      private Transform GetPanelParent(UIPanelParentType parentType)
      {
        return parentType switch
        {
          UIPanelParentType.Screen => screenTransform,
          UIPanelParentType.Overlay => overlayTransform,
          _ => null
        };
      }

      /// <summary>
      /// Used only when nothing was created from the load, since created instances release through
      /// their lease.
      /// </summary>
      private static void ReleasePanelPrefabLoad(PanelPrefabLoadResult loadResult)
      {
        if (loadResult.Handle.IsValid())
          Addressables.Release(loadResult.Handle);
      }

      private static void AttachAddressableHandleLease(GameObject instance, AsyncOperationHandle<GameObject> handle)
      {
        var lease = instance.AddComponent<AddressableHandleLease>();
        lease.Init(handle);
      }

      /// <summary>
      /// Owns one Addressables handle and releases it when its GameObject is destroyed; IsValid
      /// skips a default or already released handle.
      /// </summary>
      private sealed class AddressableHandleLease : MonoBehaviour
      {
        private AsyncOperationHandle<GameObject> handle;

        public void Init(AsyncOperationHandle<GameObject> loadedHandle)
        {
          handle = loadedHandle;
        }

        private void OnDestroy()
        {
          if (handle.IsValid())
            Addressables.Release(handle);
        }
      }

      /// <summary>
      /// Panels that cannot register are deactivated and skipped without init. UnRegisterPanel
      /// panels are still initialised but are not stored. Init runs one panel at a time, and the
      /// localized font is applied after each init.
      /// </summary>
      private async UniTask InitAndRegisterPanelsAsync(IEnumerable<BasePanel> panels)
      {
        foreach (var panel in panels)
        {
          if (!panel.CanRegisterPanel)
          {
            panel.gameObject.SetActive(false);
            continue;
          }

          if (panel.PanelKey != POBPanelKey.UnRegisterPanel)
          {
            if (registerPanels.ContainsKey(panel.PanelKey))
              Debug.LogWarning($"[InitPanels] Duplicate PanelKey detected: {panel.PanelKey} on {panel.name}");

            registerPanels[panel.PanelKey] = panel;
          }

          await StartupLoadingProfiler.ProfilePanel(panel.name, panel.InitAsync);
          LocalizedUIFontManager.ApplyTo(panel.gameObject);
        }
      }

      /// <summary>
      /// A stack enumerates from top to bottom, so this returns the highest open panel other than
      /// self, or null.
      /// </summary>
      public BasePanel GetTopPanelExclude(BasePanel self)
      {
        foreach (var panel in panelStack)
        {
          if (panel != self)
            return panel;
        }

        return null;
      }

      /// <summary>
      /// A requested InventoryPanel is first mapped through ResolveRequestedPanelKey. An
      /// unregistered key returns false here even when a background load and open have been queued.
      /// </summary>
      public bool OpenRegisteredPanel(POBPanelKey key)
      {
        key = ResolveRequestedPanelKey(key);
        if (!registerPanels.TryGetValue(key, out var panel))
        {
          QueueOpenAfterDeferredIfPossible(key);
          return false;
        }

        OpenPanel(panel);
        return true;
      }

      /// <summary>
      /// This overload does not remap the key, and it returns true when a load is queued. configure
      /// runs before OpenPanel, so the panel is set up before OnEnter; a type mismatch logs and
      /// still opens.
      /// </summary>
      public bool OpenRegisteredPanel<T>(POBPanelKey key, Action<T> configure) where T : class
      {
        if (!registerPanels.TryGetValue(key, out var panel))
          return QueueOpenAfterDeferredIfPossible(key, configure);

        if (panel is T typedPanel)
        {
          configure?.Invoke(typedPanel);
        }
        else if (configure != null)
        {
          Debug.LogError($"[PanelManager] Panel {key} is not {typeof(T).Name}; configure skipped.");
        }

        OpenPanel(panel);
        return true;
      }

      /// <summary>
      /// StartPanel cannot be loaded on demand, so it is refused; any other key starts a
      /// fire-and-forget load followed by an open.
      /// </summary>
      private bool QueueOpenAfterDeferredIfPossible(POBPanelKey key)
      {
        if (key == POBPanelKey.StartPanel)
        {
          Debug.LogWarning($"{key} not register!");
          return false;
        }

        OpenRegisteredPanelAfterDeferredAsync(key).Forget();
        return true;
      }

      private bool QueueOpenAfterDeferredIfPossible<T>(POBPanelKey key, Action<T> configure) where T : class
      {
        if (key == POBPanelKey.StartPanel)
        {
          Debug.LogWarning($"{key} not register!");
          return false;
        }

        OpenRegisteredPanelAfterDeferredAsync(key, configure).Forget();
        return true;
      }

      /// <summary>
      /// Load exceptions are logged and swallowed because the task is forgotten. The panel opens
      /// when the load finishes, if it registered, even if other panels opened in the meantime.
      /// </summary>
      private async UniTaskVoid OpenRegisteredPanelAfterDeferredAsync(POBPanelKey key)
      {
        try
        {
          await EnsureRegisteredPanelAsync(key);
        }
        catch (Exception ex)
        {
          Debug.LogError($"[PanelManager] Deferred panel load failed before opening {key}: {ex.Message}");
          return;
        }

        if (!registerPanels.TryGetValue(key, out var panel))
        {
          Debug.LogWarning($"{key} not register!");
          return;
        }

        OpenPanel(panel);
      }

      private async UniTaskVoid OpenRegisteredPanelAfterDeferredAsync<T>(POBPanelKey key, Action<T> configure) where T : class
      {
        try
        {
          await EnsureRegisteredPanelAsync(key);
        }
        catch (Exception ex)
        {
          Debug.LogError($"[PanelManager] Deferred panel load failed before opening {key}: {ex.Message}");
          return;
        }

        if (!registerPanels.TryGetValue(key, out var panel))
        {
          Debug.LogWarning($"{key} not register!");
          return;
        }

        if (panel is T typedPanel)
          configure?.Invoke(typedPanel);
        else if (configure != null)
          Debug.LogError($"[PanelManager] Panel {key} is not {typeof(T).Name}; configure skipped.");

        OpenPanel(panel);
      }

      /// <summary>
      /// Does nothing if the panel is anywhere in the stack. preBg is read before the push, so it
      /// is the old top's background type.
      /// </summary>
      public void OpenPanel(BasePanel newPanel, bool pausePre = true)
      {
        if (panelStack.Contains(newPanel))
          return;

        //暂停上一个面板
        if (panelStack.Count > 0)
          panelStack.Peek().OnPause(pausePre);

        //切换背景
        var preBg = panelStack.Count > 0 ? panelStack.Peek().PanelBgType : PanelBGType.None;
        SwitchBackground(preBg, newPanel.PanelBgType);

        //推入新面板
        panelStack.Push(newPanel);
        // OnEnter runs with selection audio suppressed.
        POBButtonSelector.RunWithoutSelectionAudio(newPanel.OnEnter);

        LocalizedUIFontManager.ApplyTo(newPanel.gameObject);
      // Time state, navigation and the resource bar are recomputed from the new top.
      EvaluateTimeState();

      SetNavigateActive();
      RefreshPanelResourceLayout();
    }

    /// <summary>
    /// Closes the top only when that panel allows the player to close it.
    /// </summary>
    public void PlayerClosePanel()
    {
      if (panelStack.Count > 0)
      {
        if (panelStack.Peek().CanPlayerClose)
          ClosePanel();
      }
      else
      {
        if (registerPanels.TryGetValue(POBPanelKey.PausePanel, out var panel))
        {
          if (panelStack.Contains(panel))
            Debug.LogWarning("PanelCloseError!");
        }
      }
    }
    
    /// <summary>
    /// The new top resumes with selection audio suppressed and takes over the background; with an
    /// empty stack all backgrounds and the navigation panel are turned off.
    /// </summary>
    public void ClosePanel()
      {
        if (panelStack.Count <= 0) return;

        //关闭顶层
        var panel = panelStack.Pop();
        panel.OnExit();

        //唤醒下层或关闭背景
        if (panelStack.Count > 0)
        {
          var next = panelStack.Peek();
          POBButtonSelector.RunWithoutSelectionAudio(next.OnResume);
          LocalizedUIFontManager.ApplyTo(next.gameObject);
          SwitchBackground(panel.PanelBgType, next.PanelBgType);
        }
        else
        {
          CloseAllBG();
        }

      EvaluateTimeState();

      SetNavigateActive();
      RefreshPanelResourceLayout();
    }

    /// <summary>
    /// Closes only when the given key is the top panel; returns false otherwise, including on an
    /// empty stack.
    /// </summary>
    public bool ClosePanel(POBPanelKey panelKey)
    {
      if (panelStack.Count == 0 || panelStack.Peek().PanelKey != panelKey)
        return false;

      ClosePanel();
      return true;
    }

    /// <summary>
    /// An empty stack raises Gameplay and leaves the time scale as it is. Otherwise it raises UI
    /// and sets scale 1 if the top keeps time running, else 0.
    /// </summary>
    private void EvaluateTimeState()
    {

      if (panelStack.Count == 0)
      {
        GameStateEvent.RaiseChangeGameStateEvent(Instance, GameState.Gameplay);
      }
      else
      {
        GameStateEvent.RaiseChangeGameStateEvent(Instance, GameState.UI);
        float scale = panelStack.Peek().KeepTimeRunning ? 1f : 0f;

        // Uses the feedbacks time manager when present, otherwise Unity's timeScale directly.
        if (MMTimeManager.Instance)
          MMTimeManager.Instance.SetTimeScaleTo(scale);
        else
          Time.timeScale = scale;
      }
    }

    /// <summary>
    /// Presses within 0.2 seconds of the last accepted one are ignored; at 5.0 and 5.15, the second
    /// is dropped. An inventory-type panel on top is closed; otherwise the inventory opens when no
    /// panel is open or the top's key is in EnableInventoryPanel.
    /// </summary>
    public void CheckInventory()
    {
      if (Time.unscaledTime - lastInventoryToggleTime < 0.2f)
        return;

      lastInventoryToggleTime = Time.unscaledTime;
      var inventoryPanelKey = ResolveInventoryPanelKey();
      if (panelStack.Count > 0)
      {
        switch (panelStack.Peek().PanelKey)
        {
          case POBPanelKey.InventoryPanel:
          case POBPanelKey.ExtractionStashGridPanel:
          case POBPanelKey.ExtractionRaidInventoryPanel:
            ClosePanel(panelStack.Peek().PanelKey);
            return;
        }
      }

      var currentPanelConfig = panelConfig;
      if (panelStack.Count == 0 || (currentPanelConfig != null && currentPanelConfig.EnableInventoryPanel.Contains(panelStack.Peek().PanelKey)))
        OpenRegisteredPanel(inventoryPanelKey);
    }

      /// <summary>
      /// Picks the raid inventory while ExtractionRouteRuntime.BlocksMainOwnership is true,
      /// otherwise the main inventory.
      /// </summary>
      internal static POBPanelKey ResolveInventoryPanelKey()
      {
        return ExtractionRouteRuntime.BlocksMainOwnership
          ? POBPanelKey.ExtractionRaidInventoryPanel
          : POBPanelKey.InventoryPanel;
      }

      /// <summary>
      /// Only InventoryPanel is remapped; every other key passes through.
      /// </summary>
      internal static POBPanelKey ResolveRequestedPanelKey(POBPanelKey key)
      {
        return key == POBPanelKey.InventoryPanel
          ? ResolveInventoryPanelKey()
          : key;
      }
      /// <summary>
      /// Calls OnExit on each panel from the top down without resuming lower ones, then hides
      /// backgrounds and the navigation panel. No time-state event is raised here.
      /// </summary>
      public void CloseAllPanel()
      {
        while (panelStack.Count > 0)
        {
          panelStack.Pop().OnExit();
        }
        CloseAllBG();

      RefreshPanelResourceLayout();
    }

    /// <summary>
    /// The resource bar shows only when the top panel asks for it and hides when no panel is open.
    /// </summary>
    private void RefreshPanelResourceLayout()
    {
      if (!panelResourceLayout)
        return;

      var showCurrency = CurrentPanel != null && CurrentPanel.ShowPlayerResourceLayout;
      panelResourceLayout.SetVisible(showCurrency);
    }

    /// <summary>
    /// The help button is moved under the current panel each time, so it follows that panel's
    /// visibility, and shows only for keys in HelpInfoPanels. The close item mirrors
    /// CanPlayerClose, and the navigation panel is active exactly when the stack is non-empty.
    /// </summary>
    private void SetNavigateActive()
    {
      if (CurrentPanel)
      {
        var currentPanelConfig = panelConfig;
        helpInfoButton.SetActive(currentPanelConfig != null && currentPanelConfig.HelpInfoPanels.Contains(CurrentPanel.PanelKey));
        helpInfoButton.transform.SetParent(CurrentPanel.transform, false);
        if (closeNavigateItem)
        {
          closeNavigateItem.SetActive(CurrentPanel.CanPlayerClose);
        }
      }
      else if (closeNavigateItem)
      {
        closeNavigateItem.SetActive(false);
      }
      bool visible = panelStack.Count > 0;
      if (navigatePanel.activeSelf != visible)
        navigatePanel.SetActive(visible);
    }

    /// <summary>
    /// Fades out every background type in the dictionary, including ones already hidden.
    /// </summary>
    private void CloseAllBG()
    {
      foreach (var panelBGType in uiBgCanvasGroup.Keys)
      {
        SetBackGround(panelBGType, false);
      }
      if (navigatePanel && navigatePanel.activeSelf)
        navigatePanel.SetActive(false);
    }

    /// <summary>
    /// With from A and to B, A fades out and B fades in; the same type on both sides keeps the
    /// current background without restarting its fade.
    /// </summary>
    private void SwitchBackground(PanelBGType from, PanelBGType to)
    {
      //没有目标就全灭
      if (to == PanelBGType.None) { CloseAllBG(); return; }

      //如果前后相同，就什么都不干
      if (from == to) return;

      //关旧
      if (from != PanelBGType.None) SetBackGround(from, false);

      //开新
      SetBackGround(to, true);
    }

    /// <summary>
    /// Types with no canvas group are ignored.
    /// </summary>
    private void SetBackGround(PanelBGType bgType, bool show)
    {
      if (!uiBgCanvasGroup.TryGetValue(bgType, out var cg)) return;

      if (show) ShowBackground(cg); else HideBackground(cg);
    }

    /// <summary>
    /// Stops any running fade without completing it, restarts from alpha 0 and fades to 1 over
    /// ButtonUIConfig.FadeDuration; the tween dies with the object.
    /// </summary>
    private void ShowBackground(CanvasGroup canvasGroup)
    {
      canvasGroup.DOKill(false);
      // Deactivating before reactivating makes the object's OnEnable run again even if it was
      // already active.
      canvasGroup.gameObject.SetActive(false);
      canvasGroup.alpha = 0f;

      // 动画过程不受 timeScale 影响
      canvasGroup.DOFade(1f, buttonConfig.FadeDuration)
        .SetUpdate(true)
        .SetLink(canvasGroup.gameObject, LinkBehaviour.KillOnDestroy);

      canvasGroup.gameObject.SetActive(true);
    }

    /// <summary>
    /// Killing a pending fade-in keeps it from competing with this fade-out. The object is
    /// deactivated only when the fade completes and the group still exists; if a later show kills
    /// this tween, OnComplete never fires.
    /// </summary>
    private void HideBackground(CanvasGroup canvasGroup)
    {
      canvasGroup.DOKill(false);

      // 动画过程不受 timeScale 影响
      canvasGroup.DOFade(0f, buttonConfig.FadeDuration)
        .SetUpdate(true)
        .SetLink(canvasGroup.gameObject, LinkBehaviour.KillOnDestroy)
        .OnComplete(() =>
        {
          if (canvasGroup)
            canvasGroup.gameObject.SetActive(false);
        });
    }

  }
}
