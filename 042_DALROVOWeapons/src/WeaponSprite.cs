/*
 * Shows per-phase weapon sprites on a separate renderer during attacks and dissolves that renderer
 * in and out through the shader's Fade value. Entering an attack shows the renderer and tweens
 * Fade up; each attack phase picks its frame list from the attack data, and each sprite change on
 * the base renderer shows the next frame. On exit the renderer is hidden at once or, when
 * configured, dissolved to Fade 0 and then hidden; the animation's dissolve event can also start
 * that dissolve. One tween field is reused for both directions.
 */
using System.Collections.Generic;
using System.Linq;
using DG.Tweening;
using DALROVO.AssetsSystem;
using DALROVO.Utilities;
using UnityEngine;
using UnityEngine.Events;
using DALROVO;


namespace DALROVO.Weapons
{
    //枪械动画素材
    [System.Serializable]
    [UnityEngine.Scripting.APIUpdating.MovedFrom(true, null, "DALROVO.Runtime", null)]
    public class WeaponSpriteData : WeaponComponentData<WeaponSprites>
    {
        /// <summary>
        /// Returns the runtime component type this data drives.
        /// </summary>
        public override System.Type GetDependencyType()
        {
            return typeof(WeaponSprite);
        }
    }

    [System.Serializable]
    [UnityEngine.Scripting.APIUpdating.MovedFrom(true, null, "DALROVO.Runtime", null)]
    public class WeaponSprites : AttackData
    {
        [field: SerializeField] public List<PhaseSprites> AttackPhases { get; private set; } = new List<PhaseSprites>();
        /// <summary>
        /// When false, HandleExit hides the renderer at once.
        /// </summary>
        [field: SerializeField] public bool KeepTweenAfterExit { get; private set; }
        /// <summary>
        /// Together with KeepTweenAfterExit, dissolves out on exit when no tween is still playing.
        /// </summary>
        [field: SerializeField] public bool DissolveAfterExit { get; private set; }
        /// <summary>
        /// A negative value sets Fade to 1 at once; 0 means the 0.25 s default.
        /// </summary>
        [field: SerializeField] public float DissovleInDuration { get; private set; } = 0.25f;
        /// <summary>
        /// A negative value makes the dissolve instant; 0 means the 0.25 s default.
        /// </summary>
        [field: SerializeField] public float DissovleOutDuration { get; private set; } = 0.25f;
    }

    /// <summary>
    /// Frames for one attack phase, shown in list order.
    /// </summary>
    [System.Serializable]
    [UnityEngine.Scripting.APIUpdating.MovedFrom(true, null, "DALROVO.Runtime", null)]
    public class PhaseSprites
    {
        [field: SerializeField] public AttackPhases Phase { get; private set; }
        [field: SerializeField] public List<Sprite> Sprites { get; private set; } = new List<Sprite>();

        /// <summary>
        /// Gives a label such as "phase (count)", with count 0 when the list is null.
        /// </summary>
        private string InspectorLabel => $"{Phase} ({Sprites?.Count ?? 0})";
    }

    public class WeaponSprite : WeaponComponent<WeaponSpriteData, WeaponSprites>
    {
        //当前使用的弹道素材
        private List<Sprite> currentSprites;
        //当前素材索引
        private int currentWeaponSpriteIndex;

        private Tweener dissolveTween;
        private float currentFade => ReadFade();
        private MaterialPropertyBlock fadeBlock;
        private bool isDissolvingOut;

        /// <summary>
        /// Reads Fade from the renderer's property block if it has one, otherwise from the shared
        /// material; fadeBlock is created on first need and reused.
        /// </summary>
        private float ReadFade()
        {
            if (!weaponRender.HasPropertyBlock())
                return weaponRender.sharedMaterial.GetFloat(ShaderID.Fade);

            if (fadeBlock == null)
                fadeBlock = new MaterialPropertyBlock();

            weaponRender.GetPropertyBlock(fadeBlock);
            return fadeBlock.GetFloat(ShaderID.Fade);
        }

        protected override void HandleEnable()
        {
            weapon.BaseSpriteRenderer.RegisterSpriteChangeCallback(HandleBaseSpriteChange);

            //注册攻击状态Action
            animationEventHandler.OnDissolveWeapon += HandleSpriteDissovleOut;

            animationEventHandler.OnEnterAttackPhase += HandleEnterAttackPhase;
        }

        protected override void HandleDisable()
        {
            weapon.BaseSpriteRenderer.UnregisterSpriteChangeCallback(HandleBaseSpriteChange);

            //注销攻击状态Action
            animationEventHandler.OnDissolveWeapon -= HandleSpriteDissovleOut;

            animationEventHandler.OnEnterAttackPhase -= HandleEnterAttackPhase;

            dissolveTween?.Pause();

            // Hides the renderer while the component is disabled.
            weaponRender.gameObject.SetActive(false);
        }

        protected override void HandleEnter()
        {
            weaponRender.sprite = null;

            //执行动作的武器启动激活武器素材渲染器
            weaponRender.gameObject.SetActive(true);

            currentWeaponSpriteIndex = 0;
            // Fade-in starts from 0 when weaponNow is past attackExitTime plus
            // attackCounterResetCooldown, otherwise from the current Fade: with exit 5.0 and
            // cooldown 1, 6.2 starts at 0 while 5.5 continues from the current value.
            var fade = weaponNow > attackCounterResetCooldown + attackExitTime ? 0 : currentFade;
            isDissolvingOut = false;
            var duration = currentAttackData.DissovleInDuration;

            // A negative duration skips the tween and sets Fade to 1 at once.
            if (duration < 0)
            {
                dissolveTween?.Pause();
                weaponRender.UpdateFloatProperty(core.RootPropBlock, ShaderID.Fade, 1);

                return;
            }

            duration = duration == 0 ? 0.25f : duration;
            // OnComplete(null) replaces any completion callback on the returned tween, such as the
            // deactivation set by HandleSpriteDissovleOut.
            MaterialUtilities.StartFloatTween(ref dissolveTween, weaponRender, core.RootPropBlock, ShaderID.Fade, fade, 1, duration, false, true, false).OnComplete(null);
        }

        protected override void HandleExit()
        {
            if(!currentAttackData.KeepTweenAfterExit)
            {
                weaponRender.gameObject.SetActive(false);
                return;
            }

            // A dissolve already running hides the renderer when it completes.
            if (isDissolvingOut)
                return;
            
            // Dissolves only when no tween is playing; with the fade-in still running it falls
            // through and hides at once.
            if(dissolveTween?.IsPlaying() != true && currentAttackData.DissolveAfterExit)
            {
                HandleSpriteDissovleOut();
                return;
            }

            weaponRender.gameObject.SetActive(false);
        }

        private void HandleEnterAttackPhase(AttackPhases phase)
        {
            currentWeaponSpriteIndex = 0;
            // First entry for the phase, or null when none, which stops HandleBaseSpriteChange
            // from swapping frames.
            currentSprites = currentAttackData.AttackPhases.FirstOrDefault(attack => attack.Phase == phase)?.Sprites;

            if (isActive && currentSprites != null && currentSprites.Count > 0)
            {
                weaponRender.sprite = currentSprites[0];
            }
        }

        private void HandleBaseSpriteChange(SpriteRenderer spriteRenderer)
        {
            // Each base sprite change shows the next frame and stops at the end without wrapping:
            // 3 frames over 5 changes show 0, 1, 2, then stay on 2.
            if (!isActive || currentSprites == null || currentSprites.Count == 0 || currentWeaponSpriteIndex >= currentSprites.Count)
                return;

            weaponRender.sprite = currentSprites[currentWeaponSpriteIndex];
            currentWeaponSpriteIndex++;
        }

        /// <summary>
        /// Marks the dissolve so HandleExit leaves it alone, then tweens Fade linearly from its
        /// current value to 0 and hides the renderer; a negative duration becomes 0 s and zero
        /// becomes 0.25 s.
        /// </summary>
        private void HandleSpriteDissovleOut()
        {
            isDissolvingOut = true;
            var duration = currentAttackData.DissovleOutDuration;

            if (duration < 0)
            {
                duration = 0;
            }
            else
            {
                duration = duration == 0 ? 0.25f : duration;
            }

            MaterialUtilities.StartFloatTween(ref dissolveTween, weaponRender, core.RootPropBlock, ShaderID.Fade, currentFade, 0, duration, false, true, false).SetEase(Ease.Linear).OnComplete(() =>
            {
                weaponRender.gameObject.SetActive(false);
            });
        }
    }
}
