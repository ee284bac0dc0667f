/*
 * A fixed wall: Awake adds a box collider and a static rigidbody, and Init sets its size, rotation
 * and bounce material.
 */
using DALROVO;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;


namespace TALVOLIX
{
    [MovedFrom(true, null, "POB.Runtime")]
    public class PachinkoWall : MonoBehaviour
    {
        private BoxCollider2D coll;
        private Rigidbody2D rb;

        private void Awake()
        {
            coll = gameObject.GetOrAddComponent<BoxCollider2D>();
            rb = gameObject.GetOrAddComponent<Rigidbody2D>();
            // A static body is never moved by physics.
            rb.bodyType = RigidbodyType2D.Static;
        }
        public void Init(Vector2 size, float angle, PhysicsMaterial2D material)
        {
            coll.sharedMaterial = material;

            // The transform scale carries the wall's size; the collider size is reset to one below
            // so it fills exactly that scale.
            gameObject.transform.localScale = new Vector3(size.x, size.y, 1);
            gameObject.transform.localRotation = Quaternion.Euler(0, 0, angle);

            //set default value to this
            coll.size = Vector2.one;
        }
    }

}
