/*
 * Draws screen-edge arrows toward enemy and boss cores, but only while every tracked enemy is off
 * screen. Core enable and disable events feed activeEnemies. Each frame, Update re-projects every
 * enemy, then places, rotates and fades the pointer that shares its list index. Pointers are
 * instantiated from the prefab on demand and are only deactivated, never destroyed. The
 * screen-point and off-screen caches grow with the enemy list, so once sizes settle the per-frame
 * pass allocates nothing.
 */
using DALROVO.CoreSystem;
using Sirenix.OdinInspector;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DALROVO.HUD
{
    public class OffscreenIndicator : SerializedMonoBehaviour
    {
        [SerializeField] float maxDistance = 50f;
        [SerializeField] float minDistance = 5f;
        /// <summary>
        /// Cores whose entity name is listed here never get a pointer. Entries with an empty name
        /// are skipped when Start builds the lookup set.
        /// </summary>
        [SerializeField] List<EntityName> filterEntities = new List<EntityName>();

        [SerializeField] Canvas canvas;
        [SerializeField] CanvasGroup pointerPrefab;

        CanvasGroup[] pointers = Array.Empty<CanvasGroup>();
        /// <summary>
        /// Index i in this list owns pointers[i], screenPoints[i] and isOffScreen[i]. Removing an
        /// enemy shifts the later enemies onto lower pointers, which are laid out again on the next
        /// frame.
        /// </summary>
        readonly List<Core> activeEnemies = new List<Core>();
        readonly Vector4[] playerPositions = new Vector4[5];
        readonly float[] playerSpeeds = new float[5];
        readonly float[] playerEffectRadius = new float[5];
        Vector3[] screenPoints = Array.Empty<Vector3>();
        bool[] isOffScreen = Array.Empty<bool>();
        HashSet<string> _filterEntityNames;

        static Camera mainCamera => PersistentSingleton<CameraManager>.Instance.MainCamera;
        RectTransform canvasTransform;

        void Start()
        {
            canvasTransform = canvas.GetComponent<RectTransform>();

            _filterEntityNames = new HashSet<string>(filterEntities.Count);
            foreach (var entity in filterEntities)
            {
                if (!string.IsNullOrEmpty(entity.Name))
                    _filterEntityNames.Add(entity.Name);
            }

            // Subscribing here rather than in OnEnable keeps tracking going while the component is
            // disabled. Cores that raised their enable event before Start are not tracked.
            // canvasTransform is set first because HandleEntityEnable instantiates pointers under
            // it.
            Core.OnCoreEnable += HandleEntityEnable;
            Core.OnCoreDisable += HandleEntityDisable;
        }



        void OnDestroy()
        {
            Core.OnCoreEnable -= HandleEntityEnable;
            Core.OnCoreDisable -= HandleEntityDisable;
        }

        void HandleEntityEnable(Core core)
        {
            var type = core.EntityType;
            if (type != EntityType.Enemy && type != EntityType.BossEnemy)
                return;

            var entityName = core.EntityData?.EntityName;
            if (!string.IsNullOrEmpty(entityName) && _filterEntityNames.Contains(entityName))
                return;

            activeEnemies.Add(core);
            EnsurePointerCount();
        }

        void HandleEntityDisable(Core core)
        {
            int idx = activeEnemies.IndexOf(core);
            if (idx < 0) return;

            activeEnemies.RemoveAt(idx);
            if (idx < pointers.Length)
                pointers[idx].gameObject.SetActive(false);
        }

        void Update()
        {
            UpdatePointers();
        }

        /// <summary>
        /// 오프스크린 적 포인터 업데이트
        /// </summary>
        void UpdatePointers()
        {
            // Both grow-only checks run before any indexing, so pointers, screenPoints and
            // isOffScreen are at least as long as activeEnemies.
            EnsurePointerCount();
            EnsureCacheSize();

            // The 1% margin keeps a point just past the edge counted as on screen. At 1920x1080, x
            // must fall below -19.2 or above 1939.2, or y below -10.8 or above 1090.8, to count as
            // off screen.
            float bufferX = Screen.width * 0.01f;
            float bufferY = Screen.height * 0.01f;
            bool anyOnScreen = false;

            for (int i = 0; i < activeEnemies.Count; i++)
            {
                var screenPoint = mainCamera.WorldToScreenPoint(activeEnemies[i].transform.position);
                screenPoints[i] = screenPoint;
                bool offScreen = IsOffScreen(screenPoint, bufferX, bufferY);
                isOffScreen[i] = offScreen;
                if (!offScreen)
                    anyOnScreen = true;
            }

            // If even one enemy is visible, every pointer is hidden for this frame.
            if (anyOnScreen)
            {
                for (int i = 0; i < pointers.Length; i++)
                    pointers[i].gameObject.SetActive(false);
                return;
            }

            for (int i = 0; i < activeEnemies.Count; i++)
            {
                if (isOffScreen[i])
                {
                    UpdatePointer(pointers[i], activeEnemies[i], screenPoints[i]);
                }
                else
                {
                    pointers[i].gameObject.SetActive(false);
                }
            }

            for (int i = activeEnemies.Count; i < pointers.Length; i++)
                pointers[i].gameObject.SetActive(false);
        }

        bool IsOffScreen(Vector3 screenPoint, float bufferX, float bufferY)
        {
            return screenPoint.x < -bufferX || screenPoint.x > Screen.width + bufferX ||
                   screenPoint.y < -bufferY || screenPoint.y > Screen.height + bufferY;
        }
        
        void UpdatePointer(CanvasGroup pointer, Core enemy, Vector3 screenPoint)
        {
            pointer.gameObject.SetActive(true);

            // 화면 경계로 위치 제한
            screenPoint.x = Mathf.Clamp(screenPoint.x, 0, Screen.width);
            screenPoint.y = Mathf.Clamp(screenPoint.y, 0, Screen.height);
            
            // 포인터 위치 설정
            RectTransformUtility.ScreenPointToLocalPointInRectangle(
                canvasTransform, screenPoint, canvas.worldCamera, out Vector2 localPoint);
            // Dividing by 1.1 pulls the clamped edge position toward the canvas pivot, so the
            // arrow sits slightly inside the border. For example, a local x of 880 becomes 800.
            pointer.transform.localPosition = localPoint / 1.1f;

            
            // 포인터 회전 설정 (적 방향으로)
            Vector3 directionToEnemy = (enemy.transform.position - mainCamera.transform.position).normalized;
            // This is the angle of the camera-to-enemy direction in the world X-Y plane. An enemy
            // straight to the right gives 0 degrees; one straight above gives 90.
            float zRotation = Mathf.Atan2(directionToEnemy.y, directionToEnemy.x) * Mathf.Rad2Deg;
            pointer.transform.rotation = Quaternion.Euler(0, 0, zRotation);
            
            // 거리에 따른 투명도 조절
            float distance = Vector3.Distance(Player.Instance.transform.position, enemy.transform.position);
            // Alpha falls linearly from 1 at minDistance to a floor of 0.3. With the defaults 5
            // and 50, a distance of 27.5 gives 1 - 22.5/45 = 0.5, and any distance from 36.5 on
            // gives 0.3.
            float alpha = Mathf.Clamp(1 - (distance - minDistance) / (maxDistance - minDistance), 0.3f, 1);
            pointer.alpha = alpha;
        }

        void EnsureCacheSize()
        {
            int count = activeEnemies.Count;
            // Only screenPoints is checked because isOffScreen is always resized with it; neither
            // array ever shrinks.
            if (screenPoints.Length < count)
            {
                Array.Resize(ref screenPoints, count);
                Array.Resize(ref isOffScreen, count);
            }
        }

        void EnsurePointerCount()
        {
            if (pointers.Length >= activeEnemies.Count) return;

            int start = pointers.Length;
            Array.Resize(ref pointers, activeEnemies.Count);
            for (int i = start; i < pointers.Length; i++)
                pointers[i] = Instantiate(pointerPrefab, canvasTransform);
        }

    }
}
