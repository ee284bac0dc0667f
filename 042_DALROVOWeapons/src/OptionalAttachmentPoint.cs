/*
 * Shows an extra weapon sprite on animation request, gated by ammo. Animation events call
 * HandleSprite to show or hide the optional renderer. A show only takes effect when the magazine
 * check passes; the attack's sprite is then assigned and faded in with a dissolve tween. While an
 * attack is active, magazine change events can replay a show request that an empty magazine
 * blocked earlier.
 */
namespace DALROVO.Weapons
{
    using DG.Tweening;
    using DALROVO.Utilities;
    using UnityEngine;

    public class OptionalAttachmentPoint : WeaponComponent<OptionalAttachmentPointData, OptionalAttachmentPointStruct>
    {
        private Tweener dissolveTween;
        /// <summary>
        /// Holds the inverse of the last HandleSprite request. False means a show was requested,
        /// which HandleMagazineChange uses to replay it.
        /// </summary>
        private bool canEnable;

        private SpriteRenderer optionalSpriteRenderer => this.weapon.OptionalSpriteRenderer;

        protected override void HandleEnable()
        {
            this.optionalSpriteRenderer.enabled = false;
            this.animationEventHandler.OnSetOptionalSpriteActive += this.HandleSprite;
        }

        protected override void HandleEnter()
        {
            // Magazine events are keyed by weapon type and are only listened to between
            // HandleEnter and HandleExit.
            WeaponMagazineChangeEvent.Register(this.weaponData.WeaponType, this.HandleMagazineChange);
        }

        protected override void HandleExit()
        {
            WeaponMagazineChangeEvent.Unregister(this.weaponData.WeaponType, this.HandleMagazineChange);
            this.optionalSpriteRenderer.enabled = false;
        }

        protected override void HandleDisable()
        {
            this.animationEventHandler.OnSetOptionalSpriteActive -= this.HandleSprite;
        }

        private void HandleMagazineChange(MagazineInfo info)
        {
            // Replays a show request only when ammo is back, the sprite is still hidden and the
            // last request was to show, for example a show blocked at zero ammo followed by a
            // reload.
            if (info.CurrentMagazine > 0 && !this.optionalSpriteRenderer.enabled && !this.canEnable)
            {
                this.HandleSprite(true);
            }
        }

        private void HandleSprite(bool value)
        {
            this.canEnable = !value;
            bool canEnable = WeaponRuntimeEventBridge.CheckMagazine(this.weapon, false);
            if (this.optionalSpriteRenderer == null)
            {
                Debug.LogWarning("[OptionalAttachmentPoint] optionalSpriteRenderer is null");
                return;
            }

            // The renderer turns on only if both the request and the magazine check agree. Hiding
            // needs no further setup, so it returns here.
            this.optionalSpriteRenderer.enabled = value && canEnable;
            if (!value || !canEnable)
            {
                return;
            }

            if (this.currentAttackData == null || this.currentAttackData?.Sprite == null)
            {
                Debug.LogWarning("[OptionalAttachmentPoint] currentAttackData or its Sprite is null");
                return;
            }

            if (this.data == null)
            {
                Debug.LogWarning("[OptionalAttachmentPoint] data is null");
                return;
            }

            this.optionalSpriteRenderer.sprite = this.currentAttackData?.Sprite;
            // Fade is tweened from 0 to 1 over DissovleDuration through the root property block.
            MaterialUtilities.StartFloatTween(ref this.dissolveTween, this.optionalSpriteRenderer, this.core.RootPropBlock, ShaderID.Fade, 0f, 1f, this.data.DissovleDuration, false, true, false);
        }
    }
}
