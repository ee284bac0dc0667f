/*
 * Makes a pickup act as a door that, on interaction, moves the player to a fixed position,
 * restarts the player, or changes to a configured room. Each of these can be gated by the highest
 * finished difficulty or by shop resource progress. OnEnable registers the door, preloads its room
 * and can spawn a portal. EnableInteraction and DisableInteraction scale that portal up and back
 * down, and OnDisable unregisters the door and returns the portal to the pool. A door set to
 * disable on interact records its name in GameProgressManager for the current cycle, and CheckUsed
 * hides its graphics and trigger while that record exists.
 */
using System;
using DG.Tweening;
using DALROVO;
using DALROVO.AssetsSystem;
using DALROVO.CoreSystem;
using DALROVO.POBUtilities;
using UnityEngine;

namespace DALROVO.Item
{
    public class ExtraDoorPickup : POBPickup
    {
        /// <summary>
        /// Raised just before a room change starts, with the door, the interacting core and the
        /// target room name. It is not raised for position moves, player resets or refused
        /// interactions.
        /// </summary>
        public static event Action<ExtraDoorPickup, Core, string> OnDoorInteraction;

        /// <summary>
        /// Mirrors staySameRoom, which makes HandleInteract forward the current total and level
        /// room counts to ChangeRoom instead of null.
        /// </summary>
        public bool PreservesRoomProgress => staySameRoom;

        [SerializeField] private LevelType levelType;
        [SerializeField] private RoomConfig roomConfig;
        [SerializeField] private bool useCurrentLevel;
        [SerializeField] private bool staySameRoom;
        [SerializeField] private bool useUnlock;
        [SerializeField] private DifficultyType unlockDifficulty = DifficultyType.Normal;
        [SerializeField] private bool usePosition;
        [SerializeField] private Vector3 targetPosition;
        /// <summary>
        /// Resource thresholds turned into requirements by GetShopUnlockRequirements when
        /// unlockByRoundResourceDecrease is set, both for the gate and for the hint text.
        /// </summary>
        [SerializeField] private System.Collections.Generic.Dictionary<ResourceType, int> unlockResourceAmount = new();
        [SerializeField] private bool disableOnInteract;
        [SerializeField] private bool usePortal;
        [SerializeField] private bool unlockByRoundResourceDecrease;
        [SerializeField] private bool resetPlayerOnInteract;
        [SerializeField] private bool preserveEndlessSave = true;

        /// <summary>
        /// Relies on the ordering of DifficultyType: with Normal required, finishing Normal or any
        /// later value unlocks the door.
        /// </summary>
        private bool unlocked => DifficultyPanel.HighestFinishedDifficulty >= unlockDifficulty;

        /// <summary>
        /// True only for an active door with a room config that is not a position, reset or
        /// shop-progress door, is unlocked if difficulty-gated, and has not been used this cycle if
        /// it is one-use.
        /// </summary>
        public override bool IsAvailableRoomTransitionDoor =>
            gameObject.activeInHierarchy &&
            roomConfig &&
            !usePosition &&
            !resetPlayerOnInteract &&
            !unlockByRoundResourceDecrease &&
            (!useUnlock || unlocked) &&
            (!disableOnInteract || !GameProgressManager.IsDoorUsedForCurrentCycle(name));

        private GameObject portal;

        protected override void OnEnable()
        {
            base.OnEnable();
            RegisterRoomTransitionDoor();

            // Preloads the target room by its config name on every enable.
            RoomUtility.PreLoadRoom(roomConfig.name);

            if (usePortal)
            {
                portal = AssetsManager.Spawn<GameObject>(prefabConfig.DoorPortal, transform);
                // Offsets the spawned portal 2.5 units up and 0.55 forward, in world axes, from
                // the door.
                portal.transform.position += Vector3.up * 2.5f + Vector3.forward * 0.55f;
            }

            // Check if already used
            CheckUsed();
        }

        protected override void OnDisable()
        {
            base.OnDisable();
            UnregisterRoomTransitionDoor();
            ReturnPortal();
        }

        private void CheckUsed()
        {
            // Doors that are not one-use leave their trigger and graphics as they are.
            if (!disableOnInteract) return;
            bool used = GameProgressManager.IsDoorUsedForCurrentCycle(name);
            SetInteractTrigger(!used);
            graphics.gameObject.SetActive(!used);
        }

        private void ReturnPortal()
        {
            if (!portal) return;
            // Stops running scale tweens without completing them and restores unit scale, so the
            // pooled object comes back at normal size when it is next spawned.
            portal.transform.DOKill(false);
            portal.transform.localScale = Vector3.one;
            AssetsManager.ReturnObjectToPool(portal);
            portal = null;
        }

        protected override void EnableInteractionAlert()
        {
            // Without a name key, neither the prompt nor the hint text is set.
            if (string.IsNullOrEmpty(nameKey)) return;


            string unlockHint;
            // Localized room type name with a trailing space. It is always used as the prompt, and
            // it is also the hint for doors without an unlock rule.
            var roomName = LocalizationUtilities.GetText(textConfig.RoomTypeTable, nameKey) + " ";

            if (unlockByRoundResourceDecrease)
            {
                // Shop-progress doors show current progress against the requirements, and this
                // takes priority over the difficulty hint.
                unlockHint = StringUtilities.BuildUnlockHint(
                    GameProgressManager.GetShopUnlockProgress(),
                    GameProgressManager.GetShopUnlockRequirements(unlockResourceAmount));
            }
            else if (useUnlock)
            {
                if (unlocked)
                {
                    unlockHint = LocalizationUtilities.GetText(textConfig.UIContent, "Unlocked");
                }
                else
                {
                    // Format: "Clear" + DifficultyType + " Unlock"
                    unlockHint = LocalizationUtilities.GetText(textConfig.UIContent, "Clear") +
                                 StringUtilities.StringColor(textConfig.DifficultyName, unlockDifficulty.ToString(), textConfig.IDColor) +
                                 " " + LocalizationUtilities.GetText(textConfig.UIContent, "Unlock");
                }
            }
            else
            {
                // Show room type name when no unlock is required
                unlockHint = roomName;
            }

            interactiveText.SetText(unlockHint);
            POBAlert.ShowInteractionPrompt(roomName);
        }

        public override void EnableInteraction()
        {
            base.EnableInteraction();
            if (portal)
            {
                portal.transform.DOKill(false);
                // Grows the portal to 1.3 times its size over 1.5 seconds with an elastic
                // overshoot. The DOKill first stops any shrink still running.
                portal.transform.DOScale(Vector3.one * 1.3f, 1.5f).SetEase(Ease.OutElastic);
            }
        }

        public override void DisableInteraction()
        {
            base.DisableInteraction();
            // Clears the alert group named interaction when the player leaves the door.
            POBAlert.ClearGroup("interaction");

            if (portal)
            {
                portal.transform.DOKill(false);
                portal.transform.DOScale(Vector3.one, 0.3f).SetEase(Ease.OutSine);
            }
        }

        public override void HandleInteract(Core core)
        {
            // The shop-progress gate is checked before any mode, so a position or reset door with
            // this flag is also refused until the requirements are met.
            if (unlockByRoundResourceDecrease &&
                !GameProgressManager.GetShopUnlockProgress().Meets(
                    GameProgressManager.GetShopUnlockRequirements(unlockResourceAmount)))
            {
                EffectManager.Instance.LockDeniedFeedBacks("Locked");
                return;
            }

            if (usePosition)
            {
                // Position doors skip the difficulty check and move within the scene to
                // targetPosition.
                POBSceneManager.Instance.ChangeRoomInternal(targetPosition);
            }
            else
            {
                if (useUnlock && !unlocked)
                {
                    EffectManager.Instance.LockDeniedFeedBacks("Locked");
                    return;
                }
                else if (!useUnlock || unlocked)
                {
                    // Reset doors end here without changing room or raising OnDoorInteraction.
                    // With preserveEndlessSave, an active endless state is kept and the save is
                    // flagged to survive the restart before the player is deactivated. The return
                    // also skips the one-use marking below.
                    if (resetPlayerOnInteract)
                    {
                        if (preserveEndlessSave)
                        {
                            if (EndlessUtilities.HasActiveEndless)
                                EndlessUtilities.PreserveEndlessState(core);

                            EndlessUtilities.PreserveEndlessSaveOnRestart = true;
                        }
                        Player.Instance.SetPlayerActive(false, true);
                        return;
                    }

                    // Both counts stay null unless staySameRoom is set, in which case the current
                    // scene counts are forwarded.
                    int? totalRoomCount = staySameRoom ? POBSceneManager.TotalRoomCount : null;
                    int? levelRoomCount = staySameRoom ? POBSceneManager.LevelRoomCount : null;
                    // useCurrentLevel replaces the serialized levelType with the level currently
                    // loaded.
                    LevelType finalLevelType = useCurrentLevel ? POBSceneManager.CurrentLevel : this.levelType;

                    OnDoorInteraction?.Invoke(this, core, roomConfig.name);

                    POBSceneManager.Instance.ChangeRoom(
                        finalLevelType,
                        roomConfig.name,
                        levelRoomCount,
                        totalRoomCount,
                        core,
                        GameState.Gameplay,
                        analyticsEntryContext: null,
                        roomTransitionCompleted: null,
                        sourceDoorInstanceId: GetInstanceID());
                }
            }

            // Reached only after a position move or room change; refused locked interactions
            // return earlier and leave a one-use door unmarked.
            if (disableOnInteract)
            {
                // Mark this door as used for current cycle
                GameProgressManager.MarkDoorUsedForCurrentCycle(name);
                // Refreshes at once, so the door hides its graphics and trigger right after its
                // first use.
                CheckUsed();
            }
        }

        protected override void OnDrawGizmosSelected()
        {
            base.OnDrawGizmosSelected();

            // Only position doors draw a gizmo: a yellow wire sphere of radius 0.5 at
            // targetPosition in world space.
            if (!usePosition) return;

            Gizmos.color = Color.yellow;
            Gizmos.DrawWireSphere(targetPosition, 0.5f);
        }
    }
}
