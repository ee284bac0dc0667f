using System;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace TALVOLIX
{
    /// <summary>
    /// The random draw of one board: grid size and spacing, peg and ball radius, slot count and
    /// height, reward range, launch force and the board's world size. Filled by
    /// PachinkoBoardConfig.GenerateBoardParams.
    /// </summary>
    [Serializable]
    [MovedFrom(true, null, "POB.Runtime", null)]
    public class PachinkoBoardParams
    {
        public int rows;
        public int cols;
        public float pegSpacingX;
        public float pegSpacingY;
        public float pegRadius;
        public float ballRadius;
        public int slotCount;
        public float slotHeight;
        /// <summary>Inclusive reward range of the slots (x min, y max).</summary>
        public Vector2Int rewards;
        public float initialForceX;
        public float initialForceY;
        public float spawnPointMoveDuration;
        public float boardWidth;
        public float boardHeight;
    }
}
