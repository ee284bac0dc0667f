/*
 * Makes a weapon mod pickup whose interaction opens the weapon mod selection panel. It keeps the
 * sprite renderers' original sprites, captured once, and on every enable it turns those renderers
 * back on and refills any sprite that has been cleared, so a reused pickup shows its full
 * graphics. It then spawns a rarity IV loot particle.
 */
using DALROVO.Item;
using DALROVO.Weapons;
using System.Collections.Generic;
using UnityEngine;

namespace DALROVO
{
    public class WeaponModPickup : POBPickup
    {
        private readonly Dictionary<SpriteRenderer, Sprite> defaultSprites = new();
        private bool defaultSpritesCached;

        protected override void Awake()
        {
            // Caching runs before base.Awake, so the recorded sprites are the ones present before
            // any base setup.
            CacheDefaultSprites();
            base.Awake();
        }

        protected override void OnEnable()
        {
            // After the first call this returns at once; restoring below always compares against
            // the first set of sprites captured.
            CacheDefaultSprites();
            RestoreMissingSprites();
            base.OnEnable();
            // Runs after base.OnEnable, using the fixed rarity IV.
            SpawnLootParticle(ItemRarity.IV);
        }

        public override void HandleInteract(CoreSystem.Core core)
        {
            // The success result is ignored here; TriggerModPanel returns it to callers that need
            // it.
            GameplaySelectionPanelRouter.TryOpenWeaponModSelection(core);
        }

        public static bool TriggerModPanel(CoreSystem.Core core)
        {
            return GameplaySelectionPanelRouter.TryOpenWeaponModSelection(core);
        }

        private void CacheDefaultSprites()
        {
            if (defaultSpritesCached)
            {
                return;
            }

            // Inactive children are included, so renderers that start hidden are still tracked.
            // Renderers with no sprite at caching time are not tracked.
            var renderers = GetComponentsInChildren<SpriteRenderer>(true);
            for (int i = 0; i < renderers.Length; i++)
            {
                var renderer = renderers[i];
                if (renderer && !defaultSprites.ContainsKey(renderer) && renderer.sprite)
                {
                    defaultSprites[renderer] = renderer.sprite;
                }
            }

            defaultSpritesCached = true;
        }

        private void RestoreMissingSprites()
        {
            foreach (var pair in defaultSprites)
            {
                var renderer = pair.Key;
                var sprite = pair.Value;

                // Renderers destroyed since caching are skipped.
                if (!renderer)
                {
                    continue;
                }

                if (!renderer.gameObject.activeSelf)
                {
                    renderer.gameObject.SetActive(true);
                }

                if (!renderer.enabled)
                {
                    renderer.enabled = true;
                }

                // A sprite is only written back when the renderer's sprite has been cleared. A
                // different sprite that is still assigned is kept.
                if (!renderer.sprite && sprite)
                {
                    renderer.sprite = sprite;
                }
            }
        }
    }
}
