/*
 * Room-exit doors keep a static registry of enabled instances, and each door shows a pooled portal
 * effect plus a reward icon. SetDoorData supplies the destination level, room, room type and door
 * index, and chooses the icon. Interacting records the interaction, raises OnDoorInteraction, then
 * asks the scene manager to change room, passing this door's instance id. Static helpers let other
 * code list the active doors or find one by id. Toggling interaction grows or shrinks the portal
 * and icon, and disabling returns the portal to the pool with its scales reset.
 */
using System;
using System.Collections.Generic;
using DG.Tweening;
using DALROVO.AssetsSystem;
using DALROVO.CoreSystem;
using DALROVO.POBUtilities;
using UnityEngine;

namespace DALROVO.Item
{
    public class DoorPickup : POBPickup
    {
        /// <summary>
        /// Shared by all doors: added in OnEnable, removed in OnDisable. Readers still check that
        /// each entry exists and is active in the hierarchy before returning it.
        /// </summary>
        private static readonly HashSet<DoorPickup> ActiveDoors = new HashSet<DoorPickup>();

        public static event Action<DoorPickup, Core, string> OnDoorInteraction;

        private LevelType levelType;
        private string targetRoom;
        private RoomType roomType;
        private int doorIndex = -1;
        [SerializeField] private SpriteRenderer rewardSprite;
        private GameObject portal;
        /// <summary>
        /// Added to the world position after spawning, so the portal sits 2.5 units up and 0.55
        /// forward along world axes, whatever the door's rotation.
        /// </summary>
        private static Vector3 portalOffset => Vector3.up * 2.5f + Vector3.forward * 0.55f;
        private static RewardConfig rewardData => ConfigInitSingleton<RewardConfig>.Current;

        public override bool IsAvailableRoomTransitionDoor => gameObject.activeInHierarchy;

        protected override void OnEnable()
        {
            base.OnEnable();
            ActiveDoors.Add(this);
            RegisterRoomTransitionDoor();
            portal = AssetsManager.Spawn<GameObject>(prefabConfig.DoorPortal, transform);
            portal.transform.position += portalOffset;
        }

        protected override void OnDisable()
        {
            base.OnDisable();
            ActiveDoors.Remove(this);
            UnregisterRoomTransitionDoor();
            // Tweens are killed and scales restored to their resting values (portal 1, icon 0.7,
            // the same targets DisableInteraction uses) before pooling, so a reused portal doesn't
            // start enlarged or mid-tween.
            if (portal)
            {
                portal.transform.DOKill();
                rewardSprite.transform.DOKill();
                portal.transform.localScale = Vector3.one;
                rewardSprite.transform.localScale = Vector3.one * 0.7f;
                AssetsManager.ReturnObjectToPool(portal);
                portal = null;
            }
        }

        public static void CopyActiveDoorsTo(List<DoorPickup> doors)
        {
            if (doors == null)
            {
                return;
            }

            // Cleared first, so the list ends up holding only active doors, whereas
            // AppendActiveDoorsTo keeps what the caller already had.
            doors.Clear();
            foreach (var door in ActiveDoors)
            {
                if (door && door.gameObject.activeInHierarchy)
                {
                    doors.Add(door);
                }
            }
        }

        public static void AppendActiveDoorsTo(List<POBPickup> doors)
        {
            if (doors == null)
            {
                return;
            }

            foreach (var door in ActiveDoors)
            {
                if (door && door.gameObject.activeInHierarchy)
                {
                    doors.Add(door);
                }
            }
        }

        public static bool TryGetActiveDoorByInstanceId(int instanceId, out DoorPickup door)
        {
            // Linear scan that returns the first active door whose Unity instance id matches, the
            // same id HandleInteract passes as sourceDoorInstanceId.
            foreach (var activeDoor in ActiveDoors)
            {
                if (!activeDoor || !activeDoor.gameObject.activeInHierarchy || activeDoor.GetInstanceID() != instanceId)
                {
                    continue;
                }

                door = activeDoor;
                return true;
            }

            door = null;
            return false;
        }

        public override void HandleInteract(Core core)
        {
            RecordSuccessfulInteraction(core);
            // Subscribers are notified before ChangeRoom is called, with this door and its target
            // room.
            OnDoorInteraction?.Invoke(this, core, targetRoom);
            global::PersistentSingleton<POBSceneManager>.Instance.ChangeRoom(levelType, targetRoom, null, null, core, doorIndex : doorIndex, sourceDoorInstanceId : GetInstanceID());
        }

        protected override void EnableInteractionAlert()
        {
            POBAlert.ShowInteractionPrompt(textConfig.RoomTypeTable.GetText(roomType.ToString()));
        }

        public override void EnableInteraction()
        {
            base.EnableInteraction();
            // Killing first stops any running shrink tween so the two don't fight over scale. The
            // icon grows to 0.8 and the portal to 1.3 over 1.5 s with an elastic ease.
            rewardSprite.transform.DOKill();
            rewardSprite.transform.DOScale(Vector3.one * 0.8f, 1.5f).SetEase(Ease.OutElastic);
            if (portal)
            {
                portal.transform.DOKill();
                portal.transform.DOScale(Vector3.one * 1.3f, 1.5f).SetEase(Ease.OutElastic);
            }
        }

        public override void DisableInteraction()
        {
            base.DisableInteraction();
            POBAlert.ClearGroup("interaction");
            rewardSprite.transform.DOKill();
            rewardSprite.transform.DOScale(Vector3.one * 0.7f, 0.3f).SetEase(Ease.OutSine);
            if (portal)
            {
                portal.transform.DOKill();
                portal.transform.DOScale(Vector3.one, 0.3f).SetEase(Ease.OutSine);
            }
        }

        /// <summary>
        /// Without this call targetRoom stays null and doorIndex stays -1. The room is preloaded as
        /// soon as the door is configured.
        /// </summary>
        public void SetDoorData(LevelType level, string roomName, RoomType newRoomType, RewardType rewardType, int newDoorIndex = -1)
        {
            RoomUtility.PreLoadRoom(roomName);
            targetRoom = roomName;
            levelType = level;
            roomType = newRoomType;
            doorIndex = newDoorIndex;
            // The reward's image wins. If the reward type has no entry or its image is null, the
            // room type's icon is used, or null when RoomIcon has none.
            rewardSprite.sprite = rewardData.TryGetReward(rewardType, out RewardStruct reward) ? reward.Image : null;
            if (!rewardSprite.sprite)
            {
                rewardSprite.sprite = rewardData.RoomIcon.GetValueOrDefault(newRoomType);
            }
        }
    }
}
