/*
 * Draws a scythe projectile's flight effect: a blade root that copies the source sprite's pose,
 * glowing arc lines and a sprite pose trail. Play or Begin starts it, and LateUpdate then advances
 * it each frame with the owner's clock. When the source goes away, the owner is disabled or the
 * owner's SpawnGeneration changes, Release stops trail emission and hides the arcs. The trail
 * keeps advancing until Advance reports it finished, and then the object returns itself to the
 * pool.
 */
using DALROVO.AssetsSystem;
using DALROVO.CoreSystem;
using UnityEngine;

namespace DALROVO.Projectiles
{
    public sealed class ScytheFlightEffect : MonoBehaviour
    {
        [SerializeField] Transform bladeRoot;
        [SerializeField] LineRenderer[] arcs;
        [SerializeField] SpriteRenderer[] echoes;
        [SerializeField] SpritePoseTrail trail;
        Projectile owner;
        SpriteRenderer source;
        IGameplayClock clock;
        int generation;
        bool playing;
        bool releasing;

        public void Play(Projectile projectile, IGameplayClock ownerClock)
        {
            owner = projectile;
            // The generation is stored so LateUpdate can detect a changed SpawnGeneration on the
            // same Projectile object.
            generation = projectile.SpawnGeneration;
            Begin(projectile.SR, ownerClock, SettingPanel.VFXIntensity);
        }

        internal void Begin(SpriteRenderer sprite, IGameplayClock ownerClock, float intensity = 1f)
        {
            source = sprite;
            clock = ownerClock;
            releasing = false;
            // Playing needs the source sprite, blade root, trail and arc array; if any is missing
            // the effect only hides its arcs and LateUpdate does nothing.
            playing = source && bladeRoot && trail && arcs != null;
            HideArcs();
            if (!playing) return;
            trail.Begin(source);
            DrawArcs(intensity);
        }

        void LateUpdate()
        {
            if (!playing) return;
            // The owner checks run only when an owner was set, because Begin can also be called
            // without Play.
            if (!releasing && (!source || !source.gameObject.activeInHierarchy ||
                owner && (owner.isDisable || owner.SpawnGeneration != generation)))
                Release();
            if (!Advance(clock?.DeltaTime ?? 0f, SettingPanel.VFXIntensity))
                AssetsManager.ReturnObjectToPool(gameObject);
        }

        internal bool Advance(float delta, float intensity = 1f)
        {
            if (!playing) return false;
            // A zero, negative or non-finite delta leaves the effect unchanged but still reports
            // it as running.
            if (delta <= 0f || float.IsNaN(delta) || float.IsInfinity(delta)) return true;
            bool trailing = trail.Advance(delta, intensity);
            DrawArcs(intensity);
            if (releasing && !trailing)
            {
                playing = false;
                HideArcs();
                return false;
            }
            return true;
        }

        void DrawArcs(float intensity)
        {
            if (!releasing && source)
            {
                bladeRoot.SetPositionAndRotation(source.transform.position, source.transform.rotation);
                var scale = source.transform.lossyScale;
                // Flip flags become negative scale, so the blade mirrors the sprite.
                scale.x *= source.flipX ? -1f : 1f;
                scale.y *= source.flipY ? -1f : 1f;
                bladeRoot.localScale = scale;
            }
            for (int i = 0; i < arcs.Length; i++)
            {
                var arc = arcs[i];
                if (!arc) continue;
                arc.enabled = !releasing && intensity > .001f;
                if (source)
                {
                    arc.sortingLayerID = source.sortingLayerID;
                    arc.sortingOrder = source.sortingOrder + 1;
                }
                arc.startColor = arc.endColor =
                    new Color(1f, .07f, .12f, Mathf.Clamp01(intensity) * (i == 0 ? .7f : .28f));
            }
        }

        public void Release()
        {
            if (releasing || !playing) return;
            releasing = true;
            owner = null;
            source = null;
            trail.StopEmission();
            // After release the trail runs on the environment-domain clock instead of the owner's.
            clock = GameplayClock.For(TimeDomain.Environment);
            HideArcs();
        }

        void OnDisable()
        {
            playing = false;
            owner = null;
            source = null;
            clock = null;
            if (trail) trail.Clear();
            HideArcs();
        }

        void HideArcs()
        {
            if (arcs == null) return;
            foreach (var arc in arcs) if (arc) arc.enabled = false;
        }
    }
}
