/*
 * Moves a row of segments along x so they keep covering the ground ahead of a target that moves
 * right. Each frame it finds the leftmost and rightmost segment, and once the target is far enough
 * past the leftmost one, that segment jumps to one width beyond the rightmost.
 */
using UnityEngine;

namespace TALVOLIX
{
    public class LoopingSegments : MonoBehaviour
    {
        [SerializeField]
        private Transform[] segments;
        [SerializeField] private float segmentWidth = 20f; 
        [SerializeField]
        private Transform followTarget; 


        void Update()
        {
            if (followTarget == null || segments == null || segments.Length == 0)
            {
                return;
            }
            Transform leftmost = segments[0];
            Transform rightmost = segments[0];

            foreach (Transform segment in segments)
            {
                if (segment.position.x < leftmost.position.x)
                    leftmost = segment;
                if (segment.position.x > rightmost.position.x)
                    rightmost = segment;
            }

            float leftBoundary = leftmost.position.x + segmentWidth * 0.5f;

            // With width 20 and the leftmost at x 0, the boundary is 10, so the jump happens once
            // the target passes x 30.
            if (followTarget.position.x - segmentWidth>leftBoundary)
            {
                Vector3 pos = leftmost.position;
                pos = new Vector3(rightmost.position.x+segmentWidth, pos.y, pos.z);
                leftmost.position = pos;
            }
        }
    }
}
