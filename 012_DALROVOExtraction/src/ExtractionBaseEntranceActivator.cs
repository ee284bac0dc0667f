/*
 * Shows or hides the entrance root object based on a serialized release toggle and whether the
 * base route can be prepared. Refresh runs on each OnEnable, and the internal overload accepts a
 * substitute route check.
 */
using System;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace DALROVO.Extraction
{
    [MovedFrom(true, null, "DALROVO.Runtime", null)]
    public sealed class ExtractionBaseEntranceActivator : MonoBehaviour
    {
        [Header("搜打撤发布控制")]
        [SerializeField]
        [Tooltip("默认关闭。发布时勾选后，玩家可在主基地看到并使用搜打撤入口；无需控制台指令。")]
        private bool playerEntryEnabled;

        [SerializeField]
        [Tooltip("玩家入口根物体；关闭发布开关或路线不可用时会自动隐藏。")]
        private GameObject entranceRoot;

        [SerializeField]
        [Tooltip("搜打撤基地房间名。")]
        private string extractionBaseRoomName = "ExtractionBaseRoom";

        private readonly DALROVOExtractionRoomGateway gateway = new DALROVOExtractionRoomGateway();

        private void OnEnable()
        {
            Refresh();
        }

        public bool Refresh()
        {
            return Refresh(gateway.CanEnterExtractionBase);
        }

        internal bool Refresh(Func<ExtractionRoomRoute, bool> canEnterRoute)
        {
            // A missing root returns false without touching the feature switch.
            if (entranceRoot == null)
                return false;

            if (!playerEntryEnabled)
            {
                entranceRoot.SetActive(false);
                return false;
            }

            // With the toggle on, the global feature switch is enabled before the check because
            // CanPrepareEntrance requires it. The toggle being off never disables the switch.
            ExtractionFeatureSwitch.SetEnabled(true);
            ExtractionRoomRoute route = ExtractionRoomRoute.CreateBaseRoute(extractionBaseRoomName);
            bool visible = ExtractionBaseAccessService.CanPrepareEntrance(canEnterRoute, route);
            entranceRoot.SetActive(visible);
            return visible;
        }
    }
}
