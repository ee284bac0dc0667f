using UnityEngine;

namespace DALROVO.Item
{
    /// <summary>
    /// Bobs its transform up and down around the local position it had when bobbing started, while
    /// the pickup it belongs to can be interacted with; stopping puts it back at rest.
    /// </summary>
    public class Bobber : MonoBehaviour
    {
        [SerializeField] private float amplitude = 0.1f;
        [SerializeField] private float frequency = 1.5f;

        private Vector3 restPosition;
        private float elapsed;
        private bool isBobbing;

        public void StartBobbing()
        {
            if (isBobbing) return;
            restPosition = transform.localPosition;
            elapsed = 0f;
            isBobbing = true;
        }

        public void StopBobbing()
        {
            if (!isBobbing) return;
            isBobbing = false;
            transform.localPosition = restPosition;
        }

        private void Update()
        {
            if (!isBobbing) return;
            elapsed += Time.deltaTime;
            transform.localPosition = restPosition + Vector3.up * (amplitude * Mathf.Sin(elapsed * frequency * 2f * Mathf.PI));
        }

        private void OnDisable() => StopBobbing();
    }
}
