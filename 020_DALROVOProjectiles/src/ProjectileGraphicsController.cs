/*
 * Configures a projectile's sprite renderer on enable. It assigns the configured sprite, applies
 * the data's initial local z angle to the renderer, flips the sprite vertically when the
 * projectile points into the left half, and optionally writes a glow colour through the property
 * block.
 */
using DALROVO.Utilities;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace DALROVO.Projectiles
{
    [MovedFrom(true, null, "DALROVO.Runtime")]
    public class ProjectileGraphicsController : ProjectileComponent<ProjectileGraphicsControllerData>
    {
        protected override void HandleEnable()
        {
            sr.sprite = data.projectileSprite;
            sr.transform.localRotation = Quaternion.Euler(0, 0, data.InitialAngle);

            float angle = projectile.transform.eulerAngles.z;

            // eulerAngles.z lies in 0 to 360, so angles strictly between 90 and 270 point left;
            // e.g. 180 flips the sprite so it isn't drawn upside down, while exactly 90 or 270
            // does not.
            sr.flipY = angle > 90f && angle < 270f;

            if (data.UseGlow)
                sr.UpdateColorProperty(propertyBlock, ShaderID.GlowColor, data.GlowColor);
        }
    }

    [System.Serializable]
    [MovedFrom(true, null, "DALROVO.Runtime")]
    public class ProjectileGraphicsControllerData : ProjectileComponentData<ProjectileGraphicsController>
    {
        public Sprite projectileSprite;

        [field: SerializeField]
        public bool UseGlow { get; private set; }

        [field: SerializeField]
        [field: ColorUsage(true, true)]
        public Color GlowColor { get; private set; } = Color.white;

        [field: SerializeField]
        public float InitialAngle { get; private set; }
    }
}
