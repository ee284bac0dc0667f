/*
 * Counts qualifying room entries for its core and fires the ability once an initial delay has run
 * out, then on every Nth counted room. OnAdd restores the delay and count from the run save for
 * player cores, or starts fresh from the data for other cores. It then subscribes to the one
 * scene-manager room event chosen by EnterType, and OnRemove removes it from that same event. Each
 * handled room updates the state and writes it back for the player.
 */
using DALROVO.CoreSystem;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace DALROVO.AbilitySystem.TriggerComponents
{
    public class LevelRoomTrigger : TriggerComponent<LevelRoomTriggerData>
    {
        /// <summary>
        /// Qualifying rooms still to skip. It starts at DelayRoom and counts down to 0.
        /// </summary>
        private int delay;
        private int roomChangeCount;
        /// <summary>
        /// Built from the ability asset's name, so every LevelRoomTrigger from one ability asset
        /// shares one saved state.
        /// </summary>
        string saveKey => abilityDataSo.name + ":LevelRoomTrigger";
        public override void OnAdd()
        {
            if (core.IsPlayer)
            {
                var defState = new PersistState
                {
                    Delay = data.DelayRoom,
                    Count = 0
                };
                // defState is passed as the fallback for a key that has not been saved yet.
                var loadState = SaveUtilities.LoadRunKey(saveKey, defState);
                delay = loadState.Delay;
                roomChangeCount = loadState.Count;
            }
            else
            {
                delay = data.DelayRoom;
                roomChangeCount = 0;
            }

            switch (data.EnterType)
            {
                case EnterRoomType.Before:
                    POBSceneManager.OnBeforeEnterRoom += HandleEnterRoomWithArc;
                    break;
                case EnterRoomType.After:
                    POBSceneManager.OnAfterEnterRoom += HandleEnterRoomWithArc;
                    break;
            }
        }

        public override void OnRemove()
        {
            // Switches on the same EnterType as OnAdd, so the handler is removed from the event it
            // was added to.
            switch (data.EnterType)
            {
                case EnterRoomType.Before:
                    POBSceneManager.OnBeforeEnterRoom -= HandleEnterRoomWithArc;
                    break;
                case EnterRoomType.After:
                    POBSceneManager.OnAfterEnterRoom -= HandleEnterRoomWithArc;
                    break;
            }
        }

        private void HandleEnterRoomWithArc(LevelType level, RoomConfig roomConfig, int totalRoom, string roomName)
        {
            // Shop, safe and transition rooms neither reduce the delay nor count toward N.
            if (roomConfig.RoomType == RoomType.Shop
                || roomConfig.RoomType == RoomType.SafeRoom
                || roomConfig.IsTransitionRoom)
            {
                return;
            }
            // A room during the delay only decrements it. The new value is saved so the shorter
            // delay survives a reload.
            if (delay > 0)
            {
                delay--;
                AddSaveKey();
                return;
            }

            roomChangeCount++;
            AddSaveKey();
            // Zero means every counted room triggers, and the short-circuit keeps the modulo from
            // dividing by zero. With DelayRoom 2 and N 3, two rooms drain the delay, the next
            // three raise the count to 1, 2, 3, and only the fifth qualifying room triggers.
            if (data.TriggerEveryNRooms == 0 ||
                (roomChangeCount % data.TriggerEveryNRooms == 0))
            {
                Trigger(core);
            }
        }

        private void AddSaveKey()
        {
            if (core.IsPlayer)
            {
                // Nothing is written when both settings are 0. In that case the delay is never
                // positive and every room triggers, so the state has no effect.
                if (data.DelayRoom != 0 ||  data.TriggerEveryNRooms != 0 )
                {
                    var state = new PersistState
                    {
                        Delay = delay,
                        Count = roomChangeCount
                    };
                    SaveUtilities.AddRunKey(saveKey, state);
                }
            }
        }
        
    }
}
