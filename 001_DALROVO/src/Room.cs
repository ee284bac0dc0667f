/*
 * Sets up a room and the lookups that depend on it. Awake groups child blocks by parent, collects
 * tilemaps, hides tilemap renderers, adds a trigger PolygonCollider2D and limits platform
 * effectors to four layers. On enable the room shapes the collider from its configured boundary,
 * points the camera at it and refreshes a static ground-type-to-tilemap map that GetGroundType
 * reads. While enabled it listens for POBSceneManager.OnInitRoom so that each group activates one
 * randomly chosen battle candidate. Because the tilemap map is static, it holds the tilemaps of
 * whichever room refreshed it last.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using System;
using UnityEngine.Tilemaps;

namespace DALROVO
{
    [System.Serializable]
    public struct Boundary
    {
        /// <summary>
        /// Edge coordinates; ToPoints joins them into a rectangle with corners top-left, top-right,
        /// bottom-right, bottom-left.
        /// </summary>
        public int Up;
        public int Down;
        public int Left;
        public int Right;

        [field: SerializeField]
        public bool UsePolygon { get; private set; }

        public Vector2[] ToPoints() //only use when UsePolygon is false;
        {
            return new Vector2[]
            {
                new Vector2(Left, Up),
                new Vector2(Right, Up),
                new Vector2(Right, Down),
                new Vector2(Left, Down),
            };
        }
    }
    public class Room : MonoBehaviour
    {
        [field: SerializeField] public RoomConfig RoomConfig { get; private set; }
        [field: SerializeField] public Vector2 Enter { get; private set; }
        [field: SerializeField] public Vector2 Exit { get; private set; }

        [SerializeField]
        [Tooltip("if null use default from level data")]
        private RoomVisionConfig visionConfig;

        /// <summary>
        /// Shared by every Room; UpdateTilemap clears and refills it, so GetGroundType searches
        /// only the latest room's tilemaps.
        /// </summary>
        private static Dictionary<GroundType, Tilemap> tilemaps = new();
        /// <summary>
        /// Blocks keyed by parent transform; each parent forms one group, and at most one random
        /// battle candidate per group is activated.
        /// </summary>
        private Dictionary<Transform, List<IRoomBlock>> blockGroups = new();
        private Tilemap[] tiles;
        private PolygonCollider2D coll;


        private void Awake()
        {
            var roomBlock = GetComponentsInChildren<MonoBehaviour>().OfType<IRoomBlock>();

            blockGroups = new Dictionary<Transform, List<IRoomBlock>>();
            foreach (var block in roomBlock)
            {
                var groupParent = block.BlockTransform.parent;

                if (!blockGroups.TryGetValue(groupParent, out var group))
                {
                    group = new List<IRoomBlock>();
                    blockGroups[groupParent] = group;
                }

                group.Add(block);
            }

            // Includes inactive tilemaps so they still register by name or tag; GetGroundType
            // skips those inactive in the hierarchy.
            tiles = GetComponentsInChildren<Tilemap>(true);

            foreach (var r in GetComponentsInChildren<TilemapRenderer>(true))
                r.enabled = false;

            // OnEnable follows Awake, so coll exists before OnRoomEnable sets its path.
            coll = gameObject.GetOrAddComponent<PolygonCollider2D>();
            coll.isTrigger = true;

            // Platform effectors then act only on colliders in these four layers.
            int itemLayerMask = LayerMask.GetMask("Item", "Environment", "Player", "NPC");

            var platformEffectors = GetComponentsInChildren<PlatformEffector2D>();
            foreach (var pe in platformEffectors)
            {
                pe.colliderMask = itemLayerMask;
            }


            foreach (var r in GetComponentsInChildren<TilemapRenderer>())
                r.enabled = false;
        }


        private void OnEnable()
        {
            OnRoomEnable();
            // Only enabled rooms subscribe, so disabled rooms skip block initialization.
            POBSceneManager.OnInitRoom += InitBlocks;
        }

        private void OnDisable()
        {
            POBSceneManager.OnInitRoom -= InitBlocks;
        }


        private void Start()
        {
            // Runs after OnEnable has already filled the static map, so the room whose Start runs
            // last is the one GetGroundType uses.
            UpdateTilemap();
        }

        private void OnRoomEnable()
        {
            if (!RoomConfig)
            {
                Debug.LogWarning($"no config on {name}");
                return;
            }

            // Rectangular rooms get a four-corner path; with UsePolygon set, the collider keeps
            // its existing path.
            if (!RoomConfig.BoundrySettings.Boundary.UsePolygon)
                coll.SetPath(0, RoomConfig.BoundrySettings.Boundary.ToPoints());

            // Outside GameRunMode.None the menu camera is used until the player's gameplay runtime
            // is active; with no run mode the gameplay camera is always used.
            if (POBSceneManager.CurrentRunMode != GameRunMode.None)
            {
                if (Player.Instance == null || !Player.Instance.IsGameplayRuntimeActive)
                    CameraManager.Instance.EnableMenuCamera(0f, coll, RoomConfig.BoundrySettings.CameraDistance);
                else
                    EnableGameplayCamera();
            }
            else
            {
                EnableGameplayCamera();
            }

            UpdateTilemap();
            EffectManager.Instance.SetRoomVision(visionConfig);
        }

        public void EnableGameplayCamera()
        {
            if (!RoomConfig || !coll)
                return;

            CameraManager.Instance.EnableMainCamera(
                0f,
                coll,
                RoomConfig.BoundrySettings.CameraDistance,
                RoomConfig.BoundrySettings.NoDeadZoneHeight);
        }

        /// <summary>
        /// Chooses one candidate per group by reservoir sampling: the k-th candidate replaces the
        /// choice with probability 1/k, so with three candidates each ends up selected with
        /// probability 1/3; a group with no candidates leaves selected null.
        /// </summary>
        void InitBlocks()
        {
            foreach (var group in blockGroups.Values)
            {
                // 第一阶段：检查候选者，找出要激活的
                IRoomBlock selected = null;
                int count = 0;
                foreach (var block in group)
                {
                    if (!block.IsRandomBattleCandidate) continue;
                    if (UnityEngine.Random.value < 1f / ++count)
                        selected = block;
                }

                // 第二阶段：激活选中者，初始化并预加载非候选者
                foreach (var block in group)
                {
                    // Unselected candidates are deactivated and not initialized; non-candidates
                    // are always initialized and preloaded.
                    if (block.IsRandomBattleCandidate)
                    {
                        bool isSelected = block == selected;
                        block.BlockGameObject.SetActive(isSelected);
                        if (isSelected) block.InitBlock();
                    }
                    else
                    {
                        block.InitBlock();
                        block.PreLoad();
                    }
                }
            }
        }

        private void UpdateTilemap()
        {
            // Clearing first drops the previous room's tilemaps before this room's are registered.
            tilemaps.Clear();

            foreach (var tilemap in tiles)
            {
                // The name match ignores case, but the tag match is case-sensitive; a later
                // tilemap with the same type overwrites an earlier one.
                if (Enum.TryParse<GroundType>(tilemap.name, true, out var type))
                {
                    tilemaps[type] = tilemap;
                }

                if (Enum.TryParse<GroundType>(tilemap.tag, out var tag_type))
                {
                    tilemaps[tag_type] = tilemap;
                }
            }
        }

        public static GroundType GetGroundType(Vector3 worldPosition)
        {
            // Returns the first active tilemap, in dictionary enumeration order, that has a tile
            // at the cell; BaseGround if none does.
            foreach (var kvp in tilemaps)
            {
                var tilemap = kvp.Value;
                if (!tilemap.gameObject.activeInHierarchy) continue;

                var cellPos = tilemap.WorldToCell(worldPosition);
                if (tilemap.GetTile(cellPos)) return kvp.Key;
            }
            return GroundType.BaseGround;
        }
    }

}
