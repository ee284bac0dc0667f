/*
 * On destruction, detaches the filter handler from defaultGetTalentEvent when it is set, then
 * cancels queued connections.
 */
using DG.Tweening;
using DALROVO.CoreSystem;
using DALROVO.Item;
using UnityEngine;
using WaitUntil = UnityEngine.WaitUntil;

namespace DALROVO.Talent
{
    public partial class TalentUIGenerator : MonoBehaviour
    {
        private void OnDestroy()
        {
            if (defaultGetTalentEvent != null)
                defaultGetTalentEvent.OnEventRaised -= OnTalentFilterChanged;
            CancelQueuedConnections();
        }
    }
}
