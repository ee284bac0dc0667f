/*
 * Base behaviour for a world object the player can interact with and possibly pay for. It builds
 * its trigger collider, price canvas and prompt canvas under the sprite only once. Item pickups
 * can also get a rigidbody and capsule collider so they can be launched upward. A price moves from
 * basePrice to currentPriceSource and then, through the pricing core's CalculatePrice, to
 * currentPrice, which drives both the price text and the CanAfford/TryPurchase checks.
 * TryTriggerInteraction uses PurchaseTiming to decide whether to charge before calling the
 * overridable HandleInteract. Two static sets are shared by every instance: one tracks room
 * transition doors, the other tracks occupied spawn spots so that physical items spawned together
 * are pushed apart.
 */
using System.Collections.Generic;
using System.Linq;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using Lofelt.NiceVibrations;
using DALROVO.AbilitySystem;
using DALROVO.CoreSystem;
using DALROVO.POBUtilities;
using Sirenix.OdinInspector;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;
using DALROVO.AssetsSystem;
using DALROVO.Utilities;
using Random = UnityEngine.Random;


namespace DALROVO.Item
{
    public class POBPickup : SerializedMonoBehaviour
    {
        /// <summary>
        /// The minimum XY distance between registered pickups, also used as the ring step: ring 1
        /// candidates sit 0.35 units from the origin and ring 2 candidates sit 0.7 units away.
        /// </summary>
        private const float InteractionSpawnSpacing = 0.35f;
        /// <summary>
        /// Eight candidate directions per ring, spaced 45 degrees apart.
        /// </summary>
        private const int InteractionSpawnDirections = 8;
        private const int InteractionSpawnRings = 2;
        /// <summary>
        /// Shared by all instances. Subclasses add themselves through RegisterRoomTransitionDoor,
        /// and entries leave only through UnregisterRoomTransitionDoor.
        /// </summary>
        private static readonly HashSet<POBPickup> ActiveRoomTransitionDoors = new();
        /// <summary>
        /// Pickups that currently hold a spawn spot. The per-instance flag
        /// interactionSpawnPositionRegistered keeps each pickup from being added or removed twice.
        /// </summary>
        private static readonly HashSet<POBPickup> ActiveInteractionSpawnPositions = new();

        #region SerializeFields

        /// <summary>
        /// A zero position or a zero size falls back separately to PickupConfig.TriggerInfo, both
        /// in Initialize and in the gizmo.
        /// </summary>
        [SerializeField] Rect triggerBound;


        /// <summary>
        /// The unadjusted price. It is copied into currentPrice on every enable and can be replaced
        /// for a while by SetSpawnPriceOverride.
        /// </summary>
        [SerializeField] protected Dictionary<ResourceType, int> basePrice = new();

        [SerializeField] Vector3 priceOffset = new(0, 1.1F, 0);

        /// <summary>
        /// Added to the price by IncreasePrice, and handed with a running count to IncreaseResource
        /// by IncreasePriceTimes.
        /// </summary>
        [SerializeField] Dictionary<ResourceType, int> increaseAmount = new();
        /// <summary>
        /// The resources HandleRefund gives back to the core.
        /// </summary>
        [SerializeField] protected Dictionary<ResourceType, int> refundPrice = new();

        /// <summary>
        /// Size and offset of the physical capsule collider. A zero size turns physics off
        /// entirely. The height also sets how high the prompt canvas sits.
        /// </summary>
        [SerializeField] Rect colliderBound = new(0, 0, 1, 2.45F);

        [SerializeField] Vector3 interactiveOffset = new(0, 0, 0);
        /// <summary>
        /// The fraction of max health charged on top of resources. For example, 0.25 with max
        /// health 80 costs floor(20) = 20 HP, and CanAfford refuses unless current health is above
        /// 20.
        /// </summary>
        [field: SerializeField] [field: Range(0F, 1F)] public float HealthPercentPrice { get; protected set; }


        #endregion

        #region Properties

        [field: SerializeField] public bool RefundAble { get; protected set; } = false;
        /// <summary>
        /// Looks up a sibling Core and caches it. A pickup that has one skips physics, and its
        /// Parent becomes the core's Root.
        /// </summary>
        public CoreSystem.Core OwnerCore
        {
            get
            {
                if (!ownerCore)
                {
                    return ownerCore = transform.GetSiblingComponent<CoreSystem.Core>();
                }

                return ownerCore;
            }
        }

        public GameObject Parent { get; private set; }

        protected static ButtonUIConfig buttonConfig => POBAssets.ButtonUIConfig;
        protected static PickupConfig pickupConfig => POBAssets.PickupConfig;
        protected static TextConfig textConfig => POBAssets.TextConfig;
        protected static POBPrefabConfig prefabConfig => POBAssets.PrefabConfig;

        /// <summary>
        /// The price after core-specific adjustment. This is what is shown and what is charged.
        /// </summary>
        protected Dictionary<ResourceType, int> currentPrice { get; private set; } = new();
        /// <summary>
        /// The unadjusted input last given to UpdatePrice. Keeping it lets the price be
        /// recalculated for another core without stacking one adjustment on top of another.
        /// </summary>
        Dictionary<ResourceType, int> currentPriceSource = new();

        /// <summary>
        /// Uses the assigned renderer if there is one. Otherwise it takes the first child
        /// SpriteRenderer, and failing that it creates a "Graphic" child, so the canvases built in
        /// Initialize always have a parent.
        /// </summary>
        protected SpriteRenderer graphics
        {
            get
            {
                if (_graphics) return _graphics;
                _graphics = GetComponentInChildren<SpriteRenderer>();
                if (_graphics) return _graphics;
                var go = new GameObject { name = "Graphic" };
                go.transform.SetParent(transform, false);
                _graphics = go.AddComponent<SpriteRenderer>();
                return _graphics;
            }
        }

        [SerializeField] SpriteRenderer _graphics = null;
        [SerializeField] protected string nameKey;
        CoreSystem.Core ownerCore;
        /// <summary>
        /// A snapshot of the price taken when the first spawn override is applied;
        /// RestoreSpawnPrice puts it back on disable.
        /// </summary>
        Dictionary<ResourceType, int> priceBeforeSpawnOverride;
        float healthPriceBeforeSpawnOverride;
        bool hasSpawnPriceOverride;

        #endregion

        #region Fields

        protected MaterialPropertyBlock propBlock;
        protected readonly List<AbilityHandler> handlers = new();

        /// <summary>
        /// Copied from IsPhysicalItemPickup in Initialize; it controls ejection, the bounce
        /// material and the z shift.
        /// </summary>
        bool isItem;
        /// <summary>
        /// Set in InitPhysics. When it is true, rb is never assigned and EjectPickup returns early.
        /// </summary>
        bool noPhysics;
        BoxCollider2D triggerColl;
        bool interactionSpawnPositionRegistered;
        /// <summary>
        /// The idle outline colour. It stays clear until SpawnLootParticle sets a rarity colour,
        /// and TweenOut and InitMat go back to it.
        /// </summary>
        Color startColor = Color.clear;

        #endregion

        #region ReferencesComponents

        protected Bobber bobber;
        protected Canvas priceCanvas;
        protected TMP_Text priceText;

        protected Rigidbody2D rb;

        protected CanvasGroup interactiveCanvas;
        Image interactiveImage;
        protected TMP_Text interactiveText,desText;
        Image progressBar;
        Tweener interactTween, canvasTween;
        GameObject currentParticle = null;

        #endregion

        /// <summary>
        /// Overridable switches. By default a physical item gets the Item layer, the bounce
        /// material, ejection and spawn-spot separation.
        /// </summary>
        protected virtual bool IsPhysicalItemPickup => false;
        protected virtual bool UsesPhysicalCollider => true;
        protected virtual bool UsesInteractionSpawnSeparation => IsPhysicalItemPickup;
        protected virtual POBLayer PhysicalColliderLayer => IsPhysicalItemPickup
            ? POBLayer.Item
            : POBLayer.Environment;
        protected virtual bool UsesPickupOutline => true;
        protected virtual bool UsesRefreshPriceCalculation => false;
        protected virtual bool ShowsPriceOnPickup => true;
        public virtual bool IsAvailableRoomTransitionDoor => false;

        /// <summary>
        /// The parent of the description text; this is the object toggled to show or hide the
        /// description.
        /// </summary>
        protected GameObject desLayout => this.desText?.transform?.parent?.gameObject;
        /// <summary>
        /// How many times IncreasePriceTimes has run since the last enable.
        /// </summary>
        protected int priceIncreaseTime = 0;

        #region Unity

        /// <summary>
        /// Makes sure canvases and the trigger are built only once, whichever of Awake, OnEnable or
        /// UpdatePrice runs first.
        /// </summary>
        bool initialized;

        protected virtual void Awake()
        {
            EnsureInitialized();
            InitMat();
            InitPhysics();
        }

        /// <summary>
        /// Resets per-use state when a pooled instance comes back. It hides the prompt, resets the
        /// increase count, copies basePrice into currentPrice and registers the trigger and spawn
        /// spot. Registering may move the pickup, so ejection comes last, after the final position
        /// is known.
        /// </summary>
        protected virtual void OnEnable()
        {
            EnsureInitialized();
            interactiveCanvas.alpha = 0;
            priceIncreaseTime = 0;
            priceText.transform.localPosition = priceOffset;
            if (basePrice != null)
                currentPrice = new Dictionary<ResourceType, int>(basePrice);
            SetInteractTrigger(true);
            InitMat();
            UpdatePrice(currentPrice);
            EjectPickup();
            POBSceneManager.OnExitRoomWithCore += HandleExitRoomWithCore;
        }

        /// <summary>
        /// The spawn override is undone first so the next enable starts from the original base
        /// price. Releasing the spawn spot lets later pickups use it.
        /// </summary>
        protected virtual void OnDisable()
        {
            RestoreSpawnPrice();
            UnregisterInteractionSpawnPosition();
            ReturnParticle();
            interactTween?.Kill();
            canvasTween?.Kill();
            if (interactiveCanvas) interactiveCanvas.alpha = 0;
            POBSceneManager.OnExitRoomWithCore -= HandleExitRoomWithCore;
        }

        #endregion

        void Initialize()
        {
            // A carried pickup reports its owner's root as Parent; a free pickup reports itself.
            Parent = OwnerCore ? OwnerCore.Root : gameObject;
            if (graphics)
                graphics.sharedMaterial = prefabConfig.GenericMaterial;
            propBlock = new MaterialPropertyBlock();
            isItem = IsPhysicalItemPickup;

            gameObject.layer = LayerMask.NameToLayer("Interactable");


            triggerColl = gameObject.GetOrAddComponent<BoxCollider2D>();
            triggerColl.isTrigger = true;
            // Offset and size each fall back to the config on their own, so a custom size can be
            // used with the default offset.
            triggerColl.offset = triggerBound.position == Vector2.zero
                ? pickupConfig.TriggerInfo.position
                : triggerBound.position;

            triggerColl.size = triggerBound.size == Vector2.zero
                ? pickupConfig.TriggerInfo.size
                : triggerBound.size;


            bobber = GetComponentInChildren<Bobber>();


            // The price canvas is a child of the sprite, so it moves with the sprite's offset and
            // bobbing.
            priceCanvas = Instantiate(pickupConfig.PriceCanvas, graphics.transform);
            LocalizedUIFontManager.ApplyTo(priceCanvas.gameObject);
            priceText = priceCanvas.GetComponentInChildren<TMP_Text>();
            if (graphics)
                graphics.shadowCastingMode = ShadowCastingMode.On;

            // Only a pickup sitting at z 0 is shifted: items move 0.3 toward negative z and
            // everything else 0.3 toward positive z.
            if (transform.position.z == 0)
                graphics.transform.position += (isItem ? Vector3.back : Vector3.forward) * .3F;


            interactiveCanvas = Instantiate(pickupConfig.ProgressUI, graphics.transform, false);
            LocalizedUIFontManager.ApplyTo(interactiveCanvas.gameObject);
            // Raises the prompt to a bit more than half the collider height. With the default
            // height of 2.45 that is about 1.29 units, plus interactiveOffset.
            interactiveCanvas.transform.localPosition +=
                Vector3.up * colliderBound.size.y / 1.9F + interactiveOffset;

            interactiveImage = interactiveCanvas.GetComponentInChildren<Image>();
            interactiveText = interactiveCanvas.GetComponentInChildren<TMP_Text>();
            interactiveText.text = string.Empty;
            // Depends on the prefab layout: the progress bar must be the second child of the
            // prompt image, and the description text must sit under the canvas's second child.
            progressBar = interactiveImage.transform.GetChild(1).GetComponent<Image>();


            desText = interactiveCanvas.transform.GetChild(1).GetComponentInChildren<TMP_Text>();
            desText.text = string.Empty;
            desLayout.gameObject.SetActive(false);
        }

        void EnsureInitialized()
        {
            if (initialized)
                return;

            Initialize();
            initialized = true;
        }


        /// <summary>
        /// Resets the sprite transform and writes the outline, glow and fade values into the
        /// property block. It returns early when there is no sprite, so a sprite set later through
        /// InitGraphic is not styled until InitMat runs again on the next OnEnable.
        /// </summary>
        void InitMat()
        {
            if (!graphics || !graphics.sprite)
                return;
            graphics.transform.localRotation = Quaternion.identity;
            graphics.transform.localScale = Vector3.one;
            graphics.GetPropertyBlock(propBlock);
            propBlock.SetFloat(ShaderID.OutlineThickness, UsesPickupOutline ? pickupConfig.OutlineThickness : 0F);
            propBlock.SetColor(ShaderID.OutlineColor, UsesPickupOutline ? startColor : Color.clear);
            propBlock.SetColor(ShaderID.GlowColor, Color.white);
            propBlock.SetFloat(ShaderID.Fade, 1F);
            graphics.SetPropertyBlock(propBlock);
        }

        void InitPhysics()
        {
            // Physics is skipped when the pickup is owned by a core, when the subclass opts out,
            // or when the collider size is zero.
            noPhysics = OwnerCore || !UsesPhysicalCollider || colliderBound.size == Vector2.zero;
            if (noPhysics)
                return;

            rb = gameObject.GetOrAddComponent<Rigidbody2D>();
            rb.collisionDetectionMode = CollisionDetectionMode2D.Continuous;
            rb.constraints = RigidbodyConstraints2D.FreezeRotation;
            rb.gravityScale = pickupConfig.InitGravity;

            if (isItem)
            {
                rb.sharedMaterial =
                    prefabConfig.BouncePhysicsMaterial2D;
            }

            // The solid collider goes on a child object so it can use the Item or Environment
            // layer while the root stays on Interactable for the trigger. The enum name has to
            // match a defined layer name.
            var collGo = new GameObject
            {
                name = "Collider",
                layer = LayerMask.NameToLayer(PhysicalColliderLayer.ToString())
            };
            collGo.transform.SetParent(transform, false);
            var coll = collGo.AddComponent<CapsuleCollider2D>();
            coll.size = colliderBound.size;
            coll.offset = colliderBound.position;
        }


        public virtual void EnableInteraction()
        {
            bobber?.StartBobbing();
            TweenIn();
            // The refund icon is shown only when the pickup can be refunded.
            interactiveImage.enabled = RefundAble;
            EnableInteractionAlert();
        }

        public virtual void DisableInteraction()
        {
            bobber?.StopBobbing();
            TweenOut();
        }

        /// <summary>
        /// Switching the trigger off also releases the spawn spot, and hiding the price canvas
        /// means nothing is left on screen.
        /// </summary>
        protected void DisablePickupCompletely()
        {
            SetInteractTrigger(false);
            DisableInteraction();
            if (priceCanvas != null)
                priceCanvas.gameObject.SetActive(false);
        }

        /// <summary>
        /// The outline tweens from the material's default colour to the interactive colour. The
        /// prompt fade starts again from 0 each time and runs on unscaled time, so it still plays
        /// while time is paused. AutoKill is off so TweenOut can play the same fade backwards.
        /// </summary>
        void TweenIn()
        {
            if (UsesPickupOutline && graphics.sprite)
            {
                MaterialUtilities.StartColorTween(ref interactTween, graphics, propBlock,
                    ShaderID.OutlineColor,
                    graphics.sharedMaterial.GetColor(ShaderID.OutlineColor),
                    pickupConfig.OutlineInteractiveColor,
                    pickupConfig.InteractTweenDuration);
            }

            canvasTween?.Kill();
            interactiveCanvas.alpha = 0;
            canvasTween = interactiveCanvas.DOFade(1, buttonConfig.FadeDuration)
                .SetUpdate(true).SetEase(buttonConfig.FadeEase).SetAutoKill(false);
        }


        /// <summary>
        /// The outline tween is paused and the outline snaps back to the idle colour. The prompt
        /// reverses its fade if the tween is still alive; otherwise its alpha is set straight to 0.
        /// </summary>
        void TweenOut()
        {
            interactTween?.Pause();
            if (graphics.sprite)
            {
                if (UsesPickupOutline)
                {
                    MaterialUtilities.UpdateColorProperty(graphics, propBlock, ShaderID.OutlineColor, startColor);
                }
                else
                {
                    MaterialUtilities.UpdateColorProperty(graphics, propBlock, ShaderID.OutlineColor,
                        Color.clear);
                    MaterialUtilities.UpdateFloatProperty(graphics, propBlock, ShaderID.OutlineThickness, 0F);
                }
            }

            if (canvasTween != null && canvasTween.IsActive())
            {
                canvasTween.PlayBackwards();
            }
            else
            {
                if (interactiveCanvas) interactiveCanvas.alpha = 0;
            }
        }

        /// <summary>
        /// Without a name key, no prompt text is set and no alert is shown; otherwise the localized
        /// name is shown with a duration argument of 5.
        /// </summary>
        protected virtual void EnableInteractionAlert()
        {
            if (string.IsNullOrEmpty(nameKey))
                return;
            var text = textConfig.UIContent.GetText(nameKey);
            interactiveText.text = text;

            POBAlert.ShowInteractionPrompt(text, 5F);
        }

        /// <summary>
        /// Text that is empty after whitespace normalization hides the description instead of
        /// showing an empty box.
        /// </summary>
        protected void ShowPickupDescription(string text)
        {
            text = LocalizationUtilities.NormalizeCompactDescriptionWhitespace(text);
            if (string.IsNullOrEmpty(text))
            {
                HidePickupDescription();
                return;
            }

            desLayout.SetActive(true);
            desText.SetText(text);
        }

        protected void HidePickupDescription()
        {
            if (desText)
                desText.SetText(string.Empty);
            if (desLayout)
                desLayout.SetActive(false);
        }

        #region Contracts

        /// <summary>
        /// Does nothing in the base class. TryTriggerInteraction calls it after whatever charging
        /// the PurchaseTiming requires.
        /// </summary>
        public virtual void HandleInteract(CoreSystem.Core core)
        {
        }

        public virtual void HandleInteract(CoreSystem.Core core, bool value)
        {
        }

        /// <summary>
        /// Holding the interaction refunds the pickup by default.
        /// </summary>
        public virtual void HandleInteractHold(CoreSystem.Core core)
        {
            HandleRefund(core);
        }

        protected void RegisterRoomTransitionDoor()
        {
            ActiveRoomTransitionDoors.Add(this);
        }

        protected void UnregisterRoomTransitionDoor()
        {
            ActiveRoomTransitionDoors.Remove(this);
        }

        /// <summary>
        /// Clears the caller's list and refills it with the doors that still exist and are
        /// currently available. A null list is ignored.
        /// </summary>
        public static void CopyActiveRoomTransitionDoorsTo(List<POBPickup> doors)
        {
            doors?.Clear();
            if (doors == null)
                return;
            foreach (var door in ActiveRoomTransitionDoors)
            {
                if (door && door.IsAvailableRoomTransitionDoor)
                    doors.Add(door);
            }
        }

        /// <summary>
        /// A linear search that returns only a door that still exists, matches the id and is
        /// currently available.
        /// </summary>
        public static bool TryGetActiveRoomTransitionDoorByInstanceId(int instanceId, out POBPickup door)
        {
            foreach (var candidate in ActiveRoomTransitionDoors)
            {
                if (!candidate || candidate.GetInstanceID() != instanceId || !candidate.IsAvailableRoomTransitionDoor)
                    continue;

                door = candidate;
                return true;
            }

            door = null;
            return false;
        }

        /// <summary>
        /// The interaction is recorded under the concrete subclass's type name.
        /// </summary>
        protected void RecordSuccessfulInteraction(CoreSystem.Core core)
        {
            PickupSpawnRegistry.RecordInteraction(gameObject, GetType().Name, core, true);
        }

        /// <summary>
        /// Progress is used directly as the bar's fill amount, so 0 to 1 goes from empty to full.
        /// </summary>
        public void UpdateProgress(float progress)
        {
            if (progressBar)
                progressBar.fillAmount = progress;
        }

        protected virtual void HandleExitRoomWithCore(CoreSystem.Core core)
        {

        }

        #endregion

        protected void InitGraphic(Sprite sprite)
        {
            graphics.sprite = sprite;
        }

        /// <summary>
        /// Sends the object back to the pool instead of destroying it.
        /// </summary>
        public void Disable()
        {
            AssetsManager.ReturnObjectToPool(gameObject, false, false);
        }

        /// <summary>
        /// Replaces any earlier particle. Without an outline, the idle colour is cleared so
        /// TweenOut and InitMat keep the outline off. With an outline, the rarity colour becomes
        /// the idle outline, and a rarity missing from RarityImages keeps the previous colour.
        /// </summary>
        protected void SpawnLootParticle(ItemRarity rarity)
        {
            if (currentParticle)
            {
                AssetsManager.ReturnObjectToPool(currentParticle, false, false);
                currentParticle = null;
            }

            if (pickupConfig.LootParticles.TryGetValue(rarity, out var particle))
            {
                currentParticle = AssetsManager.Spawn<GameObject>(particle, graphics.transform);
            }

            if (!UsesPickupOutline)
            {
                startColor = Color.clear;
                MaterialUtilities.UpdateColorProperty(graphics, propBlock, ShaderID.OutlineColor, Color.clear);
                MaterialUtilities.UpdateFloatProperty(graphics, propBlock, ShaderID.OutlineThickness, 0F);
                return;
            }

            if (textConfig.RarityImages.TryGetValue(rarity, out var rarityColor))
            {
                startColor = rarityColor;
                MaterialUtilities.UpdateColorProperty(graphics, propBlock, ShaderID.OutlineColor, rarityColor);
            }
        }

        protected void ReturnParticle()
        {
            if (!currentParticle)
                return;
            AssetsManager.ReturnObjectToPool(currentParticle, false, false);
            currentParticle = null;
        }

        /// <summary>
        /// The spawn spot is registered or released before the early return, so that happens even
        /// when the collider is already in the requested state.
        /// </summary>
        protected void SetInteractTrigger(bool value)
        {
            if (value) RegisterInteractionSpawnPosition();
            else UnregisterInteractionSpawnPosition();

            if (triggerColl.enabled == value)
                return;
            triggerColl.enabled = value;
        }

        /// <summary>
        /// When the current spot is too close to another pickup, it searches outward in rings. For
        /// example, if the origin (0,0) is taken, ring 1 tries (0.35,0), then about (0.247,0.247),
        /// then (0,0.35), and so on; ring 2 repeats at 0.7. The first free candidate becomes the
        /// pickup's position.
        /// </summary>
        protected void RegisterInteractionSpawnPosition()
        {
            if (interactionSpawnPositionRegistered || !UsesInteractionSpawnSeparation)
                return;

            Vector3 origin = transform.position;
            if (!IsInteractionSpawnPositionFree(origin, this))
            {
                // 2π / 8, about 0.785 radians or 45 degrees.
                const float radialStep = Mathf.PI * 2F / InteractionSpawnDirections;
                bool found = false;
                for (int ring = 1; ring <= InteractionSpawnRings && !found; ring++)
                {
                    float distance = InteractionSpawnSpacing * ring;
                    for (int direction = 0; direction < InteractionSpawnDirections; direction++)
                    {
                        float angle = radialStep * direction;
                        Vector3 candidate = new(
                            origin.x + Mathf.Cos(angle) * distance,
                            origin.y + Mathf.Sin(angle) * distance,
                            origin.z);
                        if (!IsInteractionSpawnPositionFree(candidate, this))
                            continue;

                        transform.position = candidate;
                        found = true;
                        break;
                    }
                }
            }

            // The pickup is registered even when all 16 candidates were taken; in that case it
            // stays at its original position.
            ActiveInteractionSpawnPositions.Add(this);
            interactionSpawnPositionRegistered = true;
        }

        protected void UnregisterInteractionSpawnPosition()
        {
            if (!interactionSpawnPositionRegistered)
                return;
            ActiveInteractionSpawnPositions.Remove(this);
            interactionSpawnPositionRegistered = false;
        }

        /// <summary>
        /// Ignores z and compares squared distances against 0.1225 so no square root is needed. The
        /// comparison is strictly less-than, so a pickup exactly 0.35 away does not block a spot;
        /// this is what lets ring 1 candidates pass against the blocker at the origin.
        /// </summary>
        static bool IsInteractionSpawnPositionFree(Vector3 candidate, POBPickup requester)
        {
            const float minimumDistanceSqr =
                InteractionSpawnSpacing * InteractionSpawnSpacing;
            Vector2 candidatePosition = new(candidate.x, candidate.y);
            foreach (var pickup in ActiveInteractionSpawnPositions)
            {
                if (!pickup || pickup == requester)
                    continue;
                Vector3 position = pickup.transform.position;
                if ((new Vector2(position.x, position.y) - candidatePosition).sqrMagnitude <
                    minimumDistanceSqr)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Runs at subsystem registration so the static set does not keep stale entries between
        /// play sessions when domain reload is off; only the spawn-spot set is cleared here.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetInteractionSpawnPositions()
        {
            ActiveInteractionSpawnPositions.Clear();
        }
        /// <summary>
        /// Only free physical items are launched. The optional position is applied first, then the
        /// upward velocity replaces whatever velocity the body had.
        /// </summary>
        protected void EjectPickup(Vector3? pos = null)
        {
            if (noPhysics)
                return;

            if (!isItem)
                return;
            if (pos != null)
                transform.position = pos.Value;

            rb.velocity = Vector2.up.normalized * pickupConfig.EjectVelocity;
        }

        /// <summary>
        /// Returns the object to the pool, grants refundPrice to the core, plays the gold sound and
        /// spawns the refund particle at the pickup's last position.
        /// </summary>
        protected virtual void HandleRefund(CoreSystem.Core core)
        {
            Disable();
            IncreaseResourceEvent.Trigger(core, refundPrice);
            SFXEvent.Trigger(pickupConfig.GoldAudio);
            AssetsManager.Spawn<GameObject>(pickupConfig.RefundParticle, transform.position, PoolType.Item, false);
        }

        /// <summary>
        /// Bumps the count that OnEnable resets, then passes basePrice, currentPriceSource,
        /// increaseAmount and that count to IncreaseResource before repricing from
        /// currentPriceSource.
        /// </summary>
        protected void IncreasePriceTimes()
        {
            priceIncreaseTime += 1;
            basePrice.IncreaseResource(currentPriceSource, increaseAmount, priceIncreaseTime);
            UpdatePrice(currentPriceSource);
        }

        /// <summary>
        /// Adds increaseAmount to the current unadjusted price, so each call builds on the last.
        /// </summary>
        protected void IncreasePrice()
        {
            currentPriceSource.IncreaseResource(increaseAmount);
            UpdatePrice(currentPriceSource);
        }

        /// <summary>
        /// Prices for the player's core when a player exists, and otherwise for OwnerCore. If
        /// neither is available, the raw resources are shown unchanged.
        /// </summary>
        protected void UpdatePrice(Dictionary<ResourceType, int> resources)
        {
            UpdatePrice(resources, Player.Instance ? Player.Instance.Core : OwnerCore);
        }

        /// <summary>
        /// A null input empties both price dictionaries and leaves the canvas as it is. Otherwise
        /// the canvas is shown only when some resource is positive or there is an HP price, so a
        /// price of all zeros with no HP cost hides it. The HP text appears only when the core has
        /// Stats.
        /// </summary>
        void UpdatePrice(Dictionary<ResourceType, int> resources, CoreSystem.Core priceCore)
        {
            if (resources == null)
            {
                currentPrice = new Dictionary<ResourceType, int>();
                currentPriceSource = new Dictionary<ResourceType, int>();
                return;
            }

            if (!initialized)
                EnsureInitialized();
            currentPriceSource = new Dictionary<ResourceType, int>(resources);
            // currentPriceSource keeps the raw copy, while CalculatePrice receives the same raw
            // input together with the subclass's pricing flags.
            currentPrice = priceCore
                ? priceCore.CalculatePrice(
                    resources,
                    UsesRefreshPriceCalculation,
                    UseEndlessWavePriceIncrease)
                : new Dictionary<ResourceType, int>(resources);
            if (ShowsPriceOnPickup)
            {
                if (currentPrice.Any(pair => pair.Value > 0) || HealthPercentPrice > 0)
                {
                    if (!priceCanvas || !priceText)
                        return;
                    priceCanvas.gameObject.SetActive(true);
                    var stats = priceCore ? priceCore.GetCoreComponent<Stats>() : null;
                    var hpText = HealthPercentPrice > 0 && stats != null
                        ? StringUtilities.StringColor(
                            $"HP: -{Mathf.FloorToInt(stats.Health.MaxValue * HealthPercentPrice)}",
                            textConfig.IconUnlockColor)
                        : string.Empty;
                    priceText.text = BuildPriceText(hpText);
                    return;
                }
            }

            if (priceCanvas) priceCanvas.gameObject.SetActive(false);
        }

        /// <summary>
        /// Subclasses can override this to add extra text; hpText is empty when there is no HP
        /// cost.
        /// </summary>
        protected virtual string BuildPriceText(string hpText)
        {
            return StringUtilities.ResourceString(currentPrice) + hpText;
        }

        /// <summary>
        /// Reprices for the buying core so the amount charged matches that core's adjustments and
        /// not those of the player whose price was displayed.
        /// </summary>
        void SyncPriceForInteraction(CoreSystem.Core targetCore)
        {
            if (!targetCore)
                return;

            UpdatePrice(currentPriceSource, targetCore);
        }

        /// <summary>
        /// An HP price counts as a cost on its own; otherwise at least one resource amount must be
        /// positive.
        /// </summary>
        protected bool HasAnyCost()
        {
            if (HealthPercentPrice > 0)
                return true;

            return currentPrice != null && currentPrice.Any(pair => pair.Value > 0);
        }

        public static bool TryPurchase(POBPickup pickup, CoreSystem.Core targetCore)
        {
            return TryPurchase(pickup, targetCore, true);
        }

        /// <summary>
        /// With commit false this is only the affordability check. When committing, resources are
        /// taken first through the event and HP after; if the event reports failure or returns no
        /// result, no HP is taken. For example, 0.1 of max health 55 takes floor(5.5) = 5 HP.
        /// </summary>
        public static bool TryPurchase(POBPickup pickup, CoreSystem.Core targetCore, bool commit)
        {
            if (!CanAfford(pickup, targetCore))
                return false;

            if (!commit)
                return true;

            var statsComponent = targetCore.GetCoreComponent<Stats>();
            var hpPrice = Mathf.FloorToInt(pickup.HealthPercentPrice * statsComponent.Health.MaxValue);
            bool resourceOrPathSpent = DecreaseResourceEvent.Trigger(targetCore, pickup.currentPrice).GetValueOrDefault();
            if (!resourceOrPathSpent)
                return false;

            if (hpPrice > 0)
                statsComponent.DecreaseCurrent(StatType.Health, hpPrice);
            return true;
        }

        /// <summary>
        /// Refuses when current health is at or below the HP cost: 0.5 of max health 100 is 50, so
        /// a player at exactly 50 cannot buy. A core with no inventory is refused. Amounts of zero
        /// or less are skipped, and a missing resource counts as 0. Every refusal plays the denied
        /// feedback.
        /// </summary>
        public static bool CanAfford(POBPickup pickup, CoreSystem.Core targetCore)
        {
            pickup?.SyncPriceForInteraction(targetCore);
            var statsComponent = targetCore.GetCoreComponent<Stats>();
            var hpPrice = Mathf.FloorToInt(pickup.HealthPercentPrice * statsComponent.Health.MaxValue);
            if (statsComponent.Health.CurrentValue <= hpPrice)
            {
                EffectManager.Instance.PurchaseDeniedFeedBacks();
                return false;
            }

            var resources = targetCore.GetCoreComponent<PlayerInventory>()?.ResourceInventory?.CurrentResources;
            if (resources == null)
            {
                EffectManager.Instance.PurchaseDeniedFeedBacks();
                return false;
            }

            if (pickup.currentPrice != null)
            {
                foreach (var pair in pickup.currentPrice)
                {
                    if (pair.Value > 0 && resources.GetValueOrDefault(pair.Key, 0) < pair.Value)
                    {
                        EffectManager.Instance.PurchaseDeniedFeedBacks();
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// By default the pickup is paid for before its effect runs.
        /// </summary>
        protected virtual InteractionPurchaseTiming PurchaseTiming =>
            InteractionPurchaseTiming.PurchaseBeforeInteract;

        /// <summary>
        /// Passed to CalculatePrice when repricing.
        /// </summary>
        protected virtual bool UseEndlessWavePriceIncrease => true;
        /// <summary>
        /// When this is true, the deferred timings check affordability without charging before the
        /// interaction goes ahead.
        /// </summary>
        protected virtual bool PrecheckPurchaseWhenDeferred => false;

        /// <summary>
        /// Returns false only when a purchase or pre-check fails. Otherwise it runs HandleInteract
        /// and returns true. The three timings in the third group skip RecordSuccessfulInteraction
        /// here; every other timing, including unknown values, records the interaction before
        /// HandleInteract.
        /// </summary>
        public bool TryTriggerInteraction(CoreSystem.Core core)
        {
            switch (PurchaseTiming)
            {
                case InteractionPurchaseTiming.PurchaseBeforeInteract:
                case InteractionPurchaseTiming.BeforeEffect:
                case InteractionPurchaseTiming.BeforeInteractNoDeferredConsume:
                case InteractionPurchaseTiming.OnInteractStartBeforeAnimation:
                case InteractionPurchaseTiming.AfterPurchase:
                    if (!TryPurchase(this, core))
                        return false;
                    RecordSuccessfulInteraction(core);
                    HandleInteract(core);
                    return true;
                case InteractionPurchaseTiming.PurchaseAfterInteract:
                case InteractionPurchaseTiming.AfterInteractionAndCanCollect:
                case InteractionPurchaseTiming.DeferUntilValidInteraction:
                case InteractionPurchaseTiming.DeferredHandleInteract:
                case InteractionPurchaseTiming.OnRelease:
                case InteractionPurchaseTiming.OnUse:
                case InteractionPurchaseTiming.UntilPanelClosed:
                    if (PrecheckPurchaseWhenDeferred && !TryPurchase(this, core, false))
                        return false;
                    RecordSuccessfulInteraction(core);
                    HandleInteract(core);
                    return true;
                case InteractionPurchaseTiming.PurchaseInsideInteract:
                case InteractionPurchaseTiming.LogicalExtractionAction:
                case InteractionPurchaseTiming.Immediate:
                    HandleInteract(core);
                    return true;
                default:
                    RecordSuccessfulInteraction(core);
                    HandleInteract(core);
                    return true;
            }
        }

        //Set price external
        public IReadOnlyDictionary<ResourceType, int> GetBasePrice()
        {
            // Returns copies so callers cannot change the pickup's own dictionaries.
            return basePrice != null ? new Dictionary<ResourceType, int>(basePrice) : new Dictionary<ResourceType, int>();
        }

        public IReadOnlyDictionary<ResourceType, int> GetCurrentPrice()
        {
            return currentPrice != null
                ? new Dictionary<ResourceType, int>(currentPrice)
                : new Dictionary<ResourceType, int>();
        }

        /// <summary>
        /// During a spawn override, the snapshot is also updated so the new base price survives
        /// RestoreSpawnPrice.
        /// </summary>
        public void SetBasePrice(Dictionary<ResourceType, int> newBasePrice)
        {
            basePrice = newBasePrice != null ? new Dictionary<ResourceType, int>(newBasePrice) : new Dictionary<ResourceType, int>();
            if (hasSpawnPriceOverride)
                priceBeforeSpawnOverride = new Dictionary<ResourceType, int>(basePrice);
            currentPrice = new Dictionary<ResourceType, int>(basePrice);
            UpdatePrice(currentPrice);
        }

        /// <summary>
        /// The value is clamped, so 1.5 becomes 1 and -0.2 becomes 0.
        /// </summary>
        public void SetHealthPercentPrice(float newHealthPercentPrice)
        {
            HealthPercentPrice = Mathf.Clamp01(newHealthPercentPrice);
            if (hasSpawnPriceOverride)
                healthPriceBeforeSpawnOverride = HealthPercentPrice;
            RefreshPriceDisplay();
        }

        /// <summary>
        /// The snapshot is taken only on the first override, so several overrides in a row still
        /// restore the original price. A null argument leaves that part unchanged, and if both are
        /// null the call does nothing.
        /// </summary>
        public void SetSpawnPriceOverride(Dictionary<ResourceType, int> resources, float? healthPercentPrice = null)
        {
            if (resources == null && !healthPercentPrice.HasValue)
                return;

            if (!hasSpawnPriceOverride)
            {
                priceBeforeSpawnOverride = basePrice != null
                    ? new Dictionary<ResourceType, int>(basePrice)
                    : new Dictionary<ResourceType, int>();
                healthPriceBeforeSpawnOverride = HealthPercentPrice;
                hasSpawnPriceOverride = true;
            }

            if (resources != null)
                basePrice = new Dictionary<ResourceType, int>(resources);

            if (healthPercentPrice.HasValue)
                HealthPercentPrice = Mathf.Clamp01(healthPercentPrice.Value);

            UpdatePrice(basePrice);
        }

        /// <summary>
        /// Puts the snapshot back without refreshing the display; the next OnEnable rebuilds
        /// currentPrice and the text.
        /// </summary>
        void RestoreSpawnPrice()
        {
            if (!hasSpawnPriceOverride)
                return;

            basePrice = priceBeforeSpawnOverride;
            HealthPercentPrice = healthPriceBeforeSpawnOverride;
            currentPriceSource = new Dictionary<ResourceType, int>(basePrice);
            currentPrice = new Dictionary<ResourceType, int>(basePrice);
            priceBeforeSpawnOverride = null;
            hasSpawnPriceOverride = false;
        }

        public void SetRefundPricePublic(bool refundAble, Dictionary<ResourceType, int> newRefund)
        {
            RefundAble = refundAble;
            // Stores a copy, and a null refund becomes an empty one.
            refundPrice = newRefund != null ? new Dictionary<ResourceType, int>(newRefund) : new Dictionary<ResourceType, int>();
        }

        public void SetPickupSprite(Sprite sprite)
        {
            InitGraphic(sprite);
        }

        public void EjectPickupPublic(Vector3? pos = null)
        {
            EjectPickup(pos);
        }

        public void SpawnLootParticlePublic(ItemRarity rarity)
        {
            SpawnLootParticle(rarity);
        }

        public void RemovePickup()
        {
            Disable();
        }
        public void IncreasePricePublic()
        {
            IncreasePrice();
        }
        public void IncreasePriceTimesPublic()
        {
            IncreasePriceTimes();
        }

        /// <summary>
        /// Recomputes from the unadjusted price, which is useful after the player's core or stats
        /// change.
        /// </summary>
        public void RefreshPriceDisplay()
        {
            UpdatePrice(currentPriceSource);
        }

        /// <summary>
        /// Green is the collider box and red is the trigger box. The trigger box is drawn only when
        /// PickupConfig is loaded, because its fallback values are read from it.
        /// </summary>
        protected virtual void OnDrawGizmosSelected()
        {
            Gizmos.color = Color.green;
            Gizmos.DrawWireCube((Vector3)colliderBound.position + transform.position, colliderBound.size);


            if (!ConfigInitSingleton<PickupConfig>.Current)
                return;
            Gizmos.color = Color.red;
            Gizmos.DrawWireCube((Vector3)((Vector2)transform.position + (triggerBound.position == Vector2.zero
                    ? pickupConfig.TriggerInfo.position
                    : triggerBound.position)),
                triggerBound.size == Vector2.zero ? pickupConfig.TriggerInfo.size : triggerBound.size);
        }

        /// <summary>
        /// The subclasses' names group into the three timings: pay first (Before…, AfterPurchase),
        /// interact first and charge later (After…, Defer…, OnRelease, OnUse, UntilPanelClosed), or
        /// leave it all to HandleInteract (LogicalExtractionAction, and Immediate: the gacha pays as
        /// its roll starts).
        /// </summary>
        protected enum InteractionPurchaseTiming
        {
            PurchaseBeforeInteract,
            PurchaseAfterInteract,
            PurchaseInsideInteract,
            BeforeEffect,
            BeforeInteractNoDeferredConsume,
            Immediate,
            OnInteractStartBeforeAnimation,
            AfterPurchase,
            AfterInteractionAndCanCollect,
            DeferUntilValidInteraction,
            DeferredHandleInteract,
            OnRelease,
            OnUse,
            UntilPanelClosed,
            LogicalExtractionAction
        }
    }
}
