/*
 * Drives an interactable station that spins an optional holo sprite while enabled and opens a
 * registered UI panel when used. Enabling queues a warmup for its panel under a per-instance
 * reason string, and disabling cancels that reason. The UnRegisterPanel key switches to a
 * placeholder mode: no warmup, purchase handled inside interaction, and interacting only records
 * it and locks the in-production denied feedback.
 */
using DG.Tweening;
using UnityEngine;

namespace DALROVO.Item
{
    public class PanelPickup : POBPickup
    {
        private const string InProductionKey = "InProduction";
        [SerializeField] private POBPanelKey panelKey;
        [SerializeField] protected SpriteRenderer holoSprite;
        [SerializeField] private float rotationDuration = 5f;
        [SerializeField] private float rotationAngle = 360f;
        private Tween rotationTween;
        private string warmupReason;

        protected override InteractionPurchaseTiming PurchaseTiming =>
            panelKey == POBPanelKey.UnRegisterPanel ? InteractionPurchaseTiming.PurchaseInsideInteract : base.PurchaseTiming;

        protected override void OnEnable()
        {
            base.OnEnable();
            ResetHoloSpriteTransform();
            StartRotatingHoloSprite();

            if (panelKey != POBPanelKey.UnRegisterPanel)
            {
                PanelWarmupScheduler.Enqueue(panelKey, WarmupReason, false);
            }
        }

        protected override void OnDisable()
        {
            base.OnDisable();
            if (panelKey != POBPanelKey.UnRegisterPanel)
            {
                PanelWarmupScheduler.CancelReason(WarmupReason);
            }

            KillRotationTween();
        }

        public override void DisableInteraction()
        {
            base.DisableInteraction();
            POBAlert.ClearGroup("interaction");
        }

        public override void HandleInteract(DALROVO.CoreSystem.Core core)
        {
            // No panel opens here. The interaction is recorded and denied feedback is locked under
            // the InProduction key.
            if (panelKey == POBPanelKey.UnRegisterPanel)
            {
                RecordSuccessfulInteraction(core);
                global::PersistentSingleton<EffectManager>.Instance.LockDeniedFeedBacks(InProductionKey);
                return;
            }

            // The interaction prompt is cleared only when the panel actually opened.
            if (global::MonoSingleton<PanelManager>.Instance.OpenRegisteredPanel(panelKey))
            {
                POBAlert.ClearGroup("interaction");
            }
        }

        protected virtual void ResetHoloSpriteTransform()
        {
            if (!holoSprite)
            {
                return;
            }

            holoSprite.transform.localRotation = Quaternion.identity;
            holoSprite.transform.localScale = Vector3.one;
        }

        private void StartRotatingHoloSprite()
        {
            if (!holoSprite)
            {
                return;
            }

            KillRotationTween();
            // OnComplete runs once before the tween starts and then after every finished loop.
            // With the defaults, 360 degrees are added every 5 s, repeating forever (-1 loops).
            OnComplete();
            rotationTween = holoSprite.transform.DOLocalRotate(new Vector3(0f, rotationAngle, 0f), rotationDuration, RotateMode.LocalAxisAdd)
                .SetLoops(-1)
                .OnStepComplete(OnComplete);
        }

        private void KillRotationTween()
        {
            rotationTween?.Kill(false);
            rotationTween = null;
        }

        /// <summary>
        /// Built once and cached, so Enqueue and CancelReason use the identical string,
        /// "PanelPickup." followed by the instance id.
        /// </summary>
        private string WarmupReason => warmupReason ??= $"{nameof(PanelPickup)}.{GetInstanceID()}";

        protected virtual void OnComplete()
        {
        }
    }
}
