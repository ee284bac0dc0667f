/*
 * Sets up a 2D trigger collider on the Interactable layer at Start and announces itself through a
 * static event when another 2D collider enters.
 */
using System;
using UnityEngine;

namespace DALROVO
{
    public class DALROVOCollider : MonoBehaviour
    {
        [SerializeField] private Rect colliderInfo;
        [SerializeField] private string colliderId;
        public string ColliderId => colliderId;
        public static event Action<DALROVOCollider> OnEnter;
        private void Start()
        {
            gameObject.layer = LayerMask.NameToLayer(nameof(POBLayer.Interactable));
            gameObject.InitCollider(colliderInfo, true);
        }
        private void OnTriggerEnter2D(Collider2D other) => OnEnter?.Invoke(this);
    }
}
