/*
 * Drives one HUD weapon slot for its WeaponType: the icon with its rarity outline, the magazine
 * text, the reload bar, and an overlay shown while the player's action for that slot is disabled.
 * Start hides the slot, clones the icon material and subscribes to magazine events keyed by weapon
 * type. It then binds to a player Core, either the Player singleton's Core right away or the first
 * player Core that raises OnCoreEnable. Binding swaps the add/remove weapon subscriptions keyed by
 * (core, weaponType) and replays the current inventory through the same handlers. The slot stays
 * active only while it holds a weapon or its action is disabled, and OnDestroy undoes every
 * subscription.
 */
using DG.Tweening;
using DALROVO.CoreSystem;
using DALROVO.Weapons;
using TMPro;
using UnityEngine;
using TelnoLio.UI;

namespace DALROVO
{
    public class WeaponUI: MonoBehaviour
    {
        [SerializeField] private WeaponType weaponType;
        [SerializeField] private UnityEngine.UI.Image weaponIcon;
        [SerializeField] private TMP_Text bulletAmount;
        [SerializeField] private UnityEngine.UI.Image reloadBarImage;
        [SerializeField] private CanvasGroup reloadGroup;
        [SerializeField] private CanvasGroup magazineGroup;
        [SerializeField] private GameObject disabledOverlay;

        private Material iconMaterialInstance;
        private DALROVO.CoreSystem.Core registeredPlayerCore;
        private Player registeredActionDisablePlayer;
        /// <summary>
        /// Shader property ID resolved once and shared by all slots.
        /// </summary>
        private static readonly int OutlineColor = Shader.PropertyToID("_OutlineColor");
        private int maxMagazine;
        private Tweener reloadTween;
        private Coroutine reloadCoroutine;
        private float duration;
        public int CurrentMagazine { get; private set; }
        private bool lastDisabled;
        private bool hasWeapon;

        // 在 Start 中再订阅事件，避免 OnEnable 顺序问题
        void Start()
        {
            // This deactivates the GameObject, but Start still runs to the end. Update then stops
            // until RefreshWeaponSlotVisibility reactivates the slot, so while hidden the slot
            // changes only through event handlers.
            InitializeHiddenState();
            InitializeIconMaterial();
            SubjectEvent<WeaponMagazineChangeEvent, WeaponType, MagazineInfo>
                .Register(weaponType, HandleMagazine);
            // Subscribed before trying the singleton so a player Core enabled later is still
            // caught; BindToPlayerCore removes this handler once it binds.
            CoreSystem.Core.OnCoreEnable += HandleAnyCoreEnable;
            BindToPlayerCore(global::PersistentSingleton<Player>.Instance ? global::PersistentSingleton<Player>.Instance.Core : null);
            BindToActionDisableRegistry(global::PersistentSingleton<Player>.Instance);
            // Forced so lastDisabled reflects the real state before the visibility check below
            // reads it.
            RefreshDisabledOverlay(true);
            RefreshWeaponSlotVisibility();
        }

        private void InitializeHiddenState()
        {
            weaponIcon.sprite = null;
            weaponIcon.enabled = false;
            reloadBarImage.fillAmount = 0f;
            reloadGroup.alpha = 0f;
            magazineGroup.alpha = 0f;
            bulletAmount.text = string.Empty;
            if (disabledOverlay) disabledOverlay.SetActive(false);
            gameObject.SetActive(false);
        }

        private void InitializeIconMaterial()
        {
            // 核心步骤：生成材质实例，不影响其他使用相同材质的武器槽
            iconMaterialInstance = Object.Instantiate(weaponIcon.material);
            weaponIcon.material = iconMaterialInstance;
        }

        private void OnDestroy()
        {
            // The tween is created with auto-kill off, so it has to be killed here explicitly.
            reloadTween?.Kill();

            // 销毁我们创建的材质实例
            if (iconMaterialInstance)
            {
                // Stops any tweens that target the material before it is destroyed.
                iconMaterialInstance.DOKill();
                Destroy(iconMaterialInstance);
                iconMaterialInstance = null;
            }
            CoreSystem.Core.OnCoreEnable -= HandleAnyCoreEnable;
            if (registeredPlayerCore)
            {
                SubjectEvent<AfterAddWeaponEvent, (CoreSystem.Core Core, WeaponType WeaponType), CoreSystem.WeaponStatus>
                    .Unregister((registeredPlayerCore, weaponType), HandleAddWeapon);
                SubjectEvent<AfterRemoveWeaponEvent, (CoreSystem.Core Core, WeaponType WeaponType), CoreSystem.WeaponStatus>
                    .Unregister((registeredPlayerCore, weaponType), HandleRemoveWeapon);
                registeredPlayerCore = null;
            }
            UnbindActionDisableRegistry();
            SubjectEvent<WeaponMagazineChangeEvent, WeaponType, MagazineInfo>
                .Unregister(weaponType, HandleMagazine);
        }

        private void Update()
        {
            RefreshDisabledOverlay();
        }

        private void HandleAnyCoreEnable(CoreSystem.Core core)
        {
            // Non-player cores are ignored; the handler removes itself after the first player
            // core.
            if (!core || !core.IsPlayer) return;
            CoreSystem.Core.OnCoreEnable -= HandleAnyCoreEnable;
            BindToPlayerCore(core);
        }

        private void BindToPlayerCore(CoreSystem.Core playerCore)
        {
            // Rebinding the same core is a no-op, so repeated calls neither duplicate
            // subscriptions nor replay the inventory again.
            if (!playerCore || registeredPlayerCore == playerCore) return;
            CoreSystem.Core.OnCoreEnable -= HandleAnyCoreEnable;
            // Unregisters with the old (core, weaponType) key, because handlers are keyed by core.
            if (registeredPlayerCore)
            {
                SubjectEvent<AfterAddWeaponEvent, (CoreSystem.Core Core, WeaponType WeaponType), CoreSystem.WeaponStatus>
                    .Unregister((registeredPlayerCore, weaponType), HandleAddWeapon);
                SubjectEvent<AfterRemoveWeaponEvent, (CoreSystem.Core Core, WeaponType WeaponType), CoreSystem.WeaponStatus>
                    .Unregister((registeredPlayerCore, weaponType), HandleRemoveWeapon);
            }
            registeredPlayerCore = playerCore;
            // Follows the Player on the core's root; if there is none, the previous registry
            // binding stays.
            if (playerCore.Root && playerCore.Root.TryGetComponent(out Player player)) BindToActionDisableRegistry(player);
            SubjectEvent<AfterAddWeaponEvent, (CoreSystem.Core Core, WeaponType WeaponType), CoreSystem.WeaponStatus>
                .Register((registeredPlayerCore, weaponType), HandleAddWeapon);
            SubjectEvent<AfterRemoveWeaponEvent, (CoreSystem.Core Core, WeaponType WeaponType), CoreSystem.WeaponStatus>
                .Register((registeredPlayerCore, weaponType), HandleRemoveWeapon);

            // Replays the current slot contents, since the weapon may have been added before this
            // subscription existed.
            RefreshFromInventory();
        }

        private void RefreshFromInventory()
        {
            if (!registeredPlayerCore) return;
            // A missing PlayerInventory leaves inv null, which is handled as an empty slot.
            CoreSystem.WeaponInventory inv = registeredPlayerCore.GetCoreComponent<PlayerInventory>()?.WeaponInventory;

            if (inv?.CurrentStatus != null && inv.CurrentStatus.TryGetValue(weaponType, out CoreSystem.WeaponStatus status))
            {
                // A status without WeaponData counts as no weapon.
                if (status?.WeaponData)
                {
                    HandleAddWeapon(status);
                    return;
                }
            }

            // The argument is never read, so null is fine.
            HandleRemoveWeapon(null);
        }


        private void HandleAddWeapon(CoreSystem.WeaponStatus status)
        {
            // Set before the visibility check so an empty, enabled-action slot becomes visible.
            hasWeapon = true;
            RefreshWeaponSlotVisibility();
            weaponIcon.enabled = true;
            weaponIcon.sprite = status.WeaponData.PickupSprite;
            // Clears reload progress for the new weapon; the magazine text keeps its old value
            // until the next magazine event.
            reloadTween?.Pause();
            reloadBarImage.fillAmount = 0f;
            if (iconMaterialInstance != null)
            {
                // The outline takes the rarity colour at half alpha.
                var color = ConfigInitSingleton<TextConfig>.Current.GetRarityColor(status.WeaponData.Rarity);
                color.a = 0.5f;
                iconMaterialInstance.SetColor(OutlineColor, color);
            }
            RefreshDisabledOverlay(true);
        }

        private void HandleRemoveWeapon(CoreSystem.WeaponStatus obj)
        {
            hasWeapon = false;
            weaponIcon.sprite = null;
            weaponIcon.enabled = false;
            reloadTween?.Pause();
            reloadBarImage.fillAmount = 0f;
            reloadGroup.alpha = 0;
            magazineGroup.alpha = 0;
            // Cleared so the next magazine event compares against 0.
            CurrentMagazine = 0;
            maxMagazine = 0;
            duration = 0;
            bulletAmount.text = string.Empty;
            RefreshDisabledOverlay(true);
            RefreshWeaponSlotVisibility();
        }

        private void HandleMagazine(MagazineInfo info)
        {
            // A reload restarts only when the count did not rise. With a previous count of 3, an
            // event of 3/10 while reloading restarts the bar. An event of 4/10 while reloading
            // matches neither branch, so a running bar keeps going.
            if (info.CurrentMagazine < info.MaxMagazine && 
                info.IsReloading && CurrentMagazine >= info.CurrentMagazine)
            {
                reloadBarImage.fillAmount = 0;
                StartReloadTween();
                reloadGroup.alpha = 1;
            }
            else if (info.CurrentMagazine == info.MaxMagazine || !info.IsReloading)
            {
                reloadTween?.Pause();
                reloadBarImage.fillAmount = 1;
                reloadGroup.alpha = 0;
            }
            // Duration is stored after the branch above, so a tween started there uses the
            // ReloadTime from the previous event.
            maxMagazine = info.MaxMagazine;
            // Called after maxMagazine is updated so the text shows the new maximum.
            SetCurrent(info.CurrentMagazine);
            duration = info.ReloadTime;
            magazineGroup.alpha = 1;
        }

        void StartReloadTween()
        {
            // The tween is built once and reused; later reloads change its end value and duration
            // and restart it.
            if (reloadTween == null)
            {
                reloadTween = reloadBarImage.DOFillAmount(1f, duration)
                    .SetEase(Ease.Linear)
                    .SetAutoKill(false)
                    .OnComplete(OnReloadComplete);
            }
            else
            {
                reloadTween.ChangeEndValue(1f, duration, false)
                    .Restart();
            }
        }

        void OnReloadComplete()
        {
            // If the magazine is still not full when the bar fills, another cycle starts; a 3/10
            // reload keeps looping until a full-magazine event arrives.
            if (CurrentMagazine >= maxMagazine)
            {
                reloadGroup.alpha = 0;
            }
            else
            {
                reloadBarImage.fillAmount = 0f;
                StartReloadTween();
            }
        }

        public void SetCurrent(int i)
        {
            CurrentMagazine = i;
            // Shows the count as "current/max", such as 7/30.
            bulletAmount.text = $"{i}/{maxMagazine}";
        }

        private PlayerActionDisableMask GetActionDisableMask()
        {
            // Any type other than Primary maps to the secondary mask.
            return weaponType == WeaponType.Primary ? PlayerActionDisableMask.PrimaryWeapon : PlayerActionDisableMask.SecondaryWeapon;
        }

        private void RefreshDisabledOverlay(bool force = false)
        {
            if (!disabledOverlay) return;
            // Binds lazily when the singleton appears after Start; this runs every frame from
            // Update while the slot is active.
            if (!registeredActionDisablePlayer && global::PersistentSingleton<Player>.Instance) BindToActionDisableRegistry(global::PersistentSingleton<Player>.Instance);
            var player = registeredActionDisablePlayer ? registeredActionDisablePlayer : global::PersistentSingleton<Player>.Instance;
            var disabled = player && player.IsActionDisabled(GetActionDisableMask());
            // Unforced calls skip when nothing changed, avoiding SetActive every frame.
            if (!force && disabled == lastDisabled) return;
            disabledOverlay.SetActive(disabled);
            lastDisabled = disabled;
        }

        private void RefreshWeaponSlotVisibility()
        {
            // An empty slot whose action is disabled stays shown so its overlay is visible.
            gameObject.SetActive(hasWeapon || lastDisabled);
        }

        private void BindToActionDisableRegistry(Player player)
        {
            // Rebinding the same player keeps a single subscription; passing null only unbinds.
            if (registeredActionDisablePlayer == player) return;
            UnbindActionDisableRegistry();
            registeredActionDisablePlayer = player;
            if (registeredActionDisablePlayer) registeredActionDisablePlayer.ActionDisableRegistry.Changed += HandleActionDisableChanged;
        }

        private void UnbindActionDisableRegistry()
        {
            if (!registeredActionDisablePlayer) return;
            registeredActionDisablePlayer.ActionDisableRegistry.Changed -= HandleActionDisableChanged;
            registeredActionDisablePlayer = null;
        }

        /// <summary>
        /// Registry events also reach an inactive slot, so a hidden slot can reappear when its
        /// action becomes disabled.
        /// </summary>
        private void HandleActionDisableChanged()
        {
            RefreshDisabledOverlay(true);
            RefreshWeaponSlotVisibility();
        }
    }
}
