/*
 * Two events that show the CG panel: one carries an entity id string, the other a CGEntry. Their
 * public Trigger runs a fire-and-forget task that first makes sure PanelManager has registered the
 * CGPanel, then raises the base event. If registration fails or throws, the error is logged and
 * the event is dropped.
 */
using Cysharp.Threading.Tasks;
using UnityEngine;

namespace DALROVO
{
    public class ShowDefeatCG : BaseEvent<ShowDefeatCG, string>
    {
        public static void Trigger(string entityId)
        {
            TriggerWhenReadyAsync(entityId).Forget();
        }

        private static async UniTaskVoid TriggerWhenReadyAsync(string entityId)
        {
            try
            {
                // When PanelManager.Instance is missing, the check short-circuits and the event
                // fires without registering the panel.
                if (PanelManager.Instance && !await PanelManager.Instance.EnsureRegisteredPanelAsync(POBPanelKey.CGPanel))
                {
                    Debug.LogError("[ShowDefeatCG] CGPanel could not be registered.");
                    return;
                }
            }
            catch (System.Exception ex)
            {
                Debug.LogError($"[ShowDefeatCG] Failed to prepare CGPanel: {ex.Message}");
                return;
            }

            // The base Trigger is called by its full generic name because the static Trigger above
            // hides it; an unqualified call would recurse.
            BaseEvent<ShowDefeatCG, string>.Trigger(entityId);
        }
    }

    public class ShowCG : BaseEvent<ShowCG, CGEntry>
    {
        public static void Trigger(CGEntry entry)
        {
            TriggerWhenReadyAsync(entry).Forget();
        }

        private static async UniTaskVoid TriggerWhenReadyAsync(CGEntry entry)
        {
            try
            {
                if (PanelManager.Instance && !await PanelManager.Instance.EnsureRegisteredPanelAsync(POBPanelKey.CGPanel))
                {
                    Debug.LogError("[ShowCG] CGPanel could not be registered.");
                    return;
                }
            }
            catch (System.Exception ex)
            {
                Debug.LogError($"[ShowCG] Failed to prepare CGPanel: {ex.Message}");
                return;
            }

            BaseEvent<ShowCG, CGEntry>.Trigger(entry);
        }
    }
}
