/*
 * Tracks a weapon's ammunition: WeaponMagazineData holds the designer settings, and WeaponMagazine
 * keeps a clamped round count that firing checks spend and a timer refills. A shot arrives either
 * through the WeaponCheckMagazineEvent query or, with CheckOnAction, through the animation's
 * attack action; each allowed shot plays light, sound, feedback and shell effects, spends a round
 * and (re)starts reload timing. Every write to the count goes through the currentMagazine setter,
 * which clamps it, raises a change event, starts reloading at zero, refreshes the UI and, for
 * NeverReload player weapons, saves it to a run key. Rounds come back from timer ticks, one batch
 * per tick until full, or from WeaponReloadEvent calls on the core. Capacity and batch size are
 * stats registered with the modifier manager on enable, so modifiers change them at run time, and
 * snapshots save and restore the count and the remaining reload time.
 */
using DG.Tweening;
using DALROVO.AbilitySystem.EffectComponents;
using DALROVO.AssetsSystem;
using DALROVO.CoreSystem.StatsSystem;
using DALROVO.ModifierSystem;
using DALROVO.Utilities.Notifiers;
using UnityEngine;
using DALROVO;

namespace DALROVO.Weapons
{
    [System.Serializable]
    [UnityEngine.Scripting.APIUpdating.MovedFrom(true, null, "DALROVO.Runtime", null)]
    public class WeaponMagazineData: WeaponComponentData<MagazineData>
    {
        /// <summary>
        /// Base value for the MaxMagazine stat registered in HandleEnable; the runtime capacity is
        /// the modified stat, not this field.
        /// </summary>
        [field: SerializeField] [field: Tooltip("The maximum capacity of the magazine.")] public int MaxMagazineNum { get; private set; } = 10;
        /// <summary>
        /// Seconds per reload batch before haste; reloadTime divides it by stats.Haste, so 2 at
        /// Haste 2 gives 1 s per batch.
        /// </summary>
        [field: SerializeField] [field: Tooltip("Time taken for a reload ReloadMagazineNum.")] public float ReloadTime { get; private set; } = 2;
        /// <summary>
        /// Base value of the ReloadMagazine stat, the rounds added per timer tick unless
        /// ReloadUseMaxMagazine is set.
        /// </summary>
        [field: SerializeField] [field: Tooltip("The number of bullets added during each reload.")] public int ReloadMagazineNum { get; private set; } = 10;
        /// <summary>
        /// When set, StartReloading returns at once and, for player weapons, the count is saved to
        /// and loaded from a run key, so spent rounds stay spent.
        /// </summary>
        [field: SerializeField][field: Tooltip("该武器永不回子弹")] public bool NeverReload { get; private set; }
        [field: SerializeField] [field: Tooltip("Only reloads the weapon when the magazine is empty.")] public bool ReloadOnlyWhenEmpty { get; private set; }
        /// <summary>
        /// With this set, CheckMagazine refuses to fire while a reload is running.
        /// </summary>
        [field: SerializeField] [field: Tooltip("Prevents the weapon from reloading.")] public bool PreventReloading { get; private set; }
        /// <summary>
        /// When set, reload feedback and audio play only on the tick that fills the magazine, not
        /// on every batch.
        /// </summary>
        [SerializeField] public bool PlayAudioWhenMax = false;
        /// <summary>
        /// Makes each batch the whole modified capacity, so one timer tick fills the magazine.
        /// </summary>
        [field: SerializeField] [field: Tooltip("Reload magazine to maximum magazine")] public bool ReloadUseMaxMagazine { get; private set; }
        /// <summary>
        /// EmptyFeedBacks play only together with this clip, and only when it has an AudioClip.
        /// </summary>
        [field: SerializeField] [field: Tooltip("Audio clip played when the magazine is empty.")] public AudioInfo EmptyAudio { get; private set; }
        [field: SerializeField] [field: Tooltip("Audio clip played when firing a bullet.")] public AudioInfo FireAudio { get; private set; }
        [field: SerializeField] [field: Tooltip("Audio information played during weapon reload.")] public AudioInfo ReloadAudio { get; private set; }
        [field: SerializeField] public FeedBacksInfo[] FireFeedBacks { get; private set; }
        [field: SerializeField] public FeedBacksInfo[] ReloadFeedBacks { get; private set; }
        [field: SerializeField] public FeedBacksInfo[] EmptyFeedBacks { get; private set; }
        /// <summary>
        /// Optional shell prefab spawned from the entity pool on every shot.
        /// </summary>
        [field: SerializeField] public GameObject BulletShell { get; private set; }
        [field: SerializeField] public Vector3 ShellOffset { get; private set; }
        /// <summary>
        /// Muzzle flash settings used by FireLight; a Duration of 0 disables the flash.
        /// </summary>
        [field: SerializeField] public LightInfo LightInfo { get; private set; }
        /// <summary>
        /// On the shot that empties the magazine, releases the weapon's held input.
        /// </summary>
        [field: SerializeField] public bool FinishWhenEmpty { get; private set; }
        /// <summary>
        /// On the shot that empties the magazine, sets the weapon's break flag; any added rounds
        /// clear it again.
        /// </summary>
        [field: SerializeField] public bool BreakWhenEmpty { get; private set; }
        /// <summary>
        /// Also runs a round-spending check on each animation attack action event.
        /// </summary>
        [field: SerializeField] public bool CheckOnAction { get; private set; }
        /// <summary>
        /// Shots fired while the weapon is in the execute state do not spend a round.
        /// </summary>
        [field: SerializeField] public bool NotUseOnExecute { get; private set; }

        /// <summary>
        /// Returns the runtime component type this data drives.
        /// </summary>
        public override System.Type GetDependencyType()
        {
            return typeof(WeaponMagazine);
        }
    }

    [UnityEngine.Scripting.APIUpdating.MovedFrom(true, null, "DALROVO.Runtime", null)]
    public class MagazineData: AttackData
    {

    }

    /// <summary>
    /// Flash values copied onto weaponLight each shot; OffSet is a local position and the intensity
    /// tweens to 0 over Duration.
    /// </summary>
    [System.Serializable]
    [UnityEngine.Scripting.APIUpdating.MovedFrom(true, null, "DALROVO.Runtime", null)]
    public struct LightInfo
    {
        [field: SerializeField] public float Intensity { get; private set; }
        [field: SerializeField] public float Range { get; private set; }
        [field: SerializeField] public Color Color { get; private set; }
        [field: SerializeField] public float Duration { get; private set; }
        [field: SerializeField] public Vector3 OffSet { get; private set; }
    }

    /// <summary>
    /// Implements IWeaponRuntimeSnapshotProvider so the count and the reload timer can be captured
    /// and restored under SnapshotKey.
    /// </summary>
    public class WeaponMagazine : WeaponComponent<WeaponMagazineData, MagazineData>, IWeaponRuntimeSnapshotProvider
    {
        /// <summary>
        /// Their MaxValueInt gives the modified capacity and batch size; base values are registered
        /// per weapon ID in HandleEnable and unregistered in HandleDisable.
        /// </summary>
        private readonly Stat magazine = new Stat();
        private readonly Stat reload = new Stat();
        private int modMaxMagazine => magazine.MaxValueInt;
        private int modReload => reload.MaxValueInt;
        /// <summary>
        /// Batch size per reload tick: full capacity with ReloadUseMaxMagazine, else the modified
        /// reload stat; any amount past capacity is clamped by the setter.
        /// </summary>
        private int reloadMagazine => data.ReloadUseMaxMagazine ? modMaxMagazine : modReload;
        private float reloadTime => (data.ReloadTime) / stats.Haste;
        /// <summary>
        /// Fires HandleReloadLogic once per batch; HandleReloadLogic restarts it for each further
        /// batch.
        /// </summary>
        private readonly TimerNotifier magazineTimer = new TimerNotifier();

        //运行时数据
        private int _currentMagazine;

        /// <summary>
        /// Single write path for the count: values are clamped to 0..capacity, so 12 with capacity
        /// 10 becomes 10 and -1 becomes 0, before the side effects below run.
        /// </summary>
        private int currentMagazine
        {
            get { return _currentMagazine; }
            set
            {
                //限制弹药范围
                int newCurrentMagazine = Mathf.Clamp(value, 0, modMaxMagazine);
                // Fires only on a real change, passing whether the count rose and the previous
                // count.
                if (_currentMagazine != newCurrentMagazine)
                    SubjectEvent<WeaponMagazineDecreaseEvent, DALROVO.CoreSystem.Core, (WeaponDataSO weaponData, bool semiChange, int lastMagazine)>.Trigger(core, (weaponData, newCurrentMagazine > _currentMagazine, _currentMagazine));

                _currentMagazine = newCurrentMagazine;

                // Starts reloading when the count reaches zero; the isReloading check leaves a
                // running reload timer untouched.
                if (!data.NeverReload && _currentMagazine <= 0 && !isReloading)
                {
                    StartReloading();
                }

                UpdateUI();
                //运行时数据
                if (core.IsPlayer)
                {
                    // NeverReload player weapons persist every change under saveKey, except while
                    // temporarily equipped.
                    if (data.NeverReload && !suppressRunKeyPersistence)
                        SaveUtilities.AddRunKey<int>(saveKey, _currentMagazine);
                }


            }
        }
        private bool _isReloading;

        /// <summary>
        /// Only a change to false does extra work: it stops the timer and clears the reload
        /// bookkeeping.
        /// </summary>
        private bool isReloading
        {
            get { return _isReloading; }
            set
            {
                if (_isReloading == value)
                    return;

                _isReloading = value;

                if (!_isReloading)
                    StopUpdateReloading();
            }
        }
        private MagazineInfo magazineInfoData;

        /// <summary>
        /// Run key built from the weapon ID, shared by the save in the setter and the load in
        /// HandleEnable.
        /// </summary>
        private string saveKey => weaponData.ID + "Magazine";
        /// <summary>
        /// True while the weapon is only temporarily equipped; then the run key is neither loaded
        /// nor saved and the magazine starts full.
        /// </summary>
        private bool suppressRunKeyPersistence => weapon?.WeaponStatus?.MutationReason == DALROVO.CoreSystem.WeaponMutationReason.TemporaryEquip;
        public string SnapshotKey => "WeaponMagazine";

        /// <summary>
        /// Stats must be registered before currentMagazine is written, because the setter clamps
        /// against modMaxMagazine.
        /// </summary>
        protected override void HandleEnable()
        {
            //使用相关事件的武器，需要监听武器使用委托。这里是为了保证监听类的可拆卸性和可替换性
            if (data.CheckOnAction)
            {
                animationEventHandler.OnAttackAction += HandleAction;
            }

            StatModifierManagerBase<string, WeaponStatType>.RegisterStat(weaponData.ID, WeaponStatType.MaxMagazine, magazine, data.MaxMagazineNum);
            StatModifierManagerBase<string, WeaponStatType>.RegisterStat(weaponData.ID, WeaponStatType.ReloadMagazine, reload, data.ReloadMagazineNum);

            // Reset first: HandleDisable stops the timer but leaves this flag, and a stale true
            // would keep the setter from starting a reload at zero.
            isReloading = false;

            //自动加载运行时数据（永不填充弹药设计）
            currentMagazine = data.NeverReload && !suppressRunKeyPersistence ? SaveUtilities.LoadRunKey<int>(saveKey, modMaxMagazine) : modMaxMagazine;
            //弹药判断委托
            SubjectFuncEvent<WeaponCheckMagazineEvent, Weapon, bool, bool>.Register(weapon, CheckMagazine);

            //填充弹药委托 AbilityComponent中重载相关
            SubjectEvent<WeaponReloadEvent, DALROVO.CoreSystem.Core, ReloadInfo>.Register(core, HandleReload);

            // Any per-weapon or global modifier change re-runs the setter so the count is
            // re-clamped to the new capacity.
            SubjectEvent<ItemModifiedEvent<string>, string>.Register(weaponData.ID, HandleMagazineModifierChanged);
            BaseEvent<ItemGlobalModifiedEvent>.Register(HandleMagazineModifierChanged);

            //使用计时器刷新弹药
            magazineTimer.OnNotify += HandleReloadLogic;

            UpdateUI();
        }



        /// <summary>
        /// Mirrors HandleEnable; the count need not be cleared because HandleEnable assigns it
        /// again.
        /// </summary>
        protected override void HandleDisable()
        {
            if (data.CheckOnAction)
            {
                animationEventHandler.OnAttackAction -= HandleAction;
            }

            StatModifierManagerBase<string, WeaponStatType>.UnregisterStat(weaponData.ID, WeaponStatType.MaxMagazine, magazine);
            StatModifierManagerBase<string, WeaponStatType>.UnregisterStat(weaponData.ID, WeaponStatType.ReloadMagazine, reload);

            // Stops the pending timer without clearing the reload flag.
            StopUpdateReloading();

            //弹药判断
            SubjectFuncEvent<WeaponCheckMagazineEvent, Weapon, bool, bool>.Unregister(weapon, CheckMagazine);

            //填充弹药
            SubjectEvent<WeaponReloadEvent, DALROVO.CoreSystem.Core, ReloadInfo>.Unregister(core, HandleReload);
            SubjectEvent<ItemModifiedEvent<string>, string>.Unregister(weaponData.ID, HandleMagazineModifierChanged);
            BaseEvent<ItemGlobalModifiedEvent>.Unregister(HandleMagazineModifierChanged);
            magazineTimer.OnNotify -= HandleReloadLogic;
        }

        /// <summary>
        /// Writes the count back to itself so the setter re-clamps it, e.g. 8 rounds with capacity
        /// lowered from 10 to 6 become 6, and refreshes the UI.
        /// </summary>
        private void HandleMagazineModifierChanged()
        {
            currentMagazine = _currentMagazine;
        }

        //执行弹药判断
        private void HandleAction()
        {
            CheckMagazine(true);
        }

        //弹药有效性
        private bool CheckMagazine(bool changeValue)
        {
            //无弹药，或换弹中禁止使用
            if (currentMagazine <= 0 || (data.PreventReloading && isReloading))
            {
                // A refused shot (no rounds, or PreventReloading during a reload) still fires both
                // empty events; the empty feedback plays only when EmptyAudio has a clip.
                if (data.EmptyAudio.AudioClip)
                {
                    POBAssetsUtilities.FeedBacks(data.EmptyFeedBacks, core);
                    BaseEvent<SFXEvent, AudioInfo>.Trigger(data.EmptyAudio);
                }

                SubjectEvent<WeaponMagazineEmptyEvent, Weapon>.Trigger(weapon);
                SubjectEvent<WeaponRuntimeMagazineEmptyEvent, IWeaponRuntime>.Trigger(weapon);
                return false;
            }

            //判断弹药时会同步更新弹药
            if (!changeValue)
                return true;
            
            // Past here the call is a real shot, since the query form with changeValue false has
            // already returned true with no side effects. With ReloadOnlyWhenEmpty, a shot with
            // rounds left cancels any running reload.
            if (data.ReloadOnlyWhenEmpty)
            {//有弹药不开始换弹 无弹药直接换弹
                if (currentMagazine == 0)
                {
                    resetReloadTime = false;

                    StartReloading();
                }
                else
                {
                    isReloading = false;
                }
            }
            else
            {//普通换弹
                // Normal mode restarts the timer from full duration on every shot, so a batch
                // lands only after ReloadTime without firing; with a 2 s reload and a shot every
                // second, nothing refills until firing stops.
                resetReloadTime = true;
                StartReloading();
            }
            
            FireLight();

            if (data.FireAudio.AudioClip)
                BaseEvent<SFXEvent, AudioInfo>.Trigger(data.FireAudio);

            POBAssetsUtilities.FeedBacks(data.FireFeedBacks, core);

            // Spawns at the weapon's position with ShellOffset and the mover's facing direction.
            if (data.BulletShell)
                AssetsManager.Spawn(data.BulletShell, transform.position, data.ShellOffset, movement.FacingDirection, PoolType.Entity);

            //当前模式不消耗子弹跳过弹药
            if (!data.NotUseOnExecute || weapon.CurrentState != WeaponStateType.execute)
                currentMagazine--;

            // Checked after spending, so it reacts on the shot that uses the last round; the
            // setter has already started the reload by then.
            if (currentMagazine <= 0)
            {
                //弹药为0跳出持续输入
                if (data.FinishWhenEmpty)
                    weapon.SetHoldInput(false);

                //断开换弹
                if (data.BreakWhenEmpty)
                    weapon.SetBreak(true);
            }
            return true;
        }

        /// <summary>
        /// Resets and shows the light each shot, then tweens its intensity to 0 over Duration and
        /// hides it when done.
        /// </summary>
        private void FireLight()
        {
            if (data.LightInfo.Duration == 0)
                return;

            var info = data.LightInfo;

            weaponLight.gameObject.SetActive(true);
            weaponLight.transform.localPosition = info.OffSet;
            weaponLight.intensity = info.Intensity;
            weaponLight.range = info.Range;
            weaponLight.color = info.Color;
            
            weaponLight.DOIntensity(0, info.Duration).OnComplete(() =>
            {
                weaponLight.gameObject.SetActive(false);
            });
        }

        //弹药填充
        private void HandleReload(ReloadInfo info)
        {
            // Reload events are raised on the core, so events for other weapons are ignored; a
            // full magazine takes nothing.
            if (!info.MatchesWeapon(weaponData))
                return;

            //无需填充
            if (currentMagazine >= modMaxMagazine)
                return;
            
            // ReloadOnce uses this weapon's own batch size (the property, shadowed by this local);
            // otherwise the amount the event carries.
            var reloadMagazine = info.ReloadOnce ? this.reloadMagazine : info.ReloadMagazine;

            //剩余+可用弹药大于最大弹药
            if (currentMagazine + reloadMagazine >= modMaxMagazine)
            {
                // Overflow fills to capacity and ends the reload: 7 of 10 plus 5 gives 10.
                currentMagazine = modMaxMagazine;

                isReloading = false;

                StopUpdateReloading();
            }
            else
            {   //剩余+可用弹药小于等于最大弹药 累计弹药
                // Otherwise the rounds add up, e.g. 2 + 5 gives 7 of 10, and any running timer
                // keeps going.
                currentMagazine += reloadMagazine;
            }

            //当前设置填充时断电无法释放技能
            if (data.BreakWhenEmpty)
                weapon.SetBreak(false);
        }

        /// <summary>
        /// Does nothing for NeverReload weapons.
        /// </summary>
        private void StartReloading()
        {
            if (data.NeverReload)
                return;

            // With resetReloadTime set, a running reload is stopped first so the timer begins
            // again from the full duration.
            if (isReloading && resetReloadTime)
            {
                StopUpdateReloading();
            }

            isReloading = true;

            StartUpdateReloading();
        }

        private float reloadTimerStartedAt;
        private float reloadTimerDuration;

        private void StartUpdateReloading()
        {
            StartUpdateReloading(reloadTime);
        }

        private void StartUpdateReloading(float duration)
        {
            // Floors the duration at 0.01 s and records the start on weaponNow so the remaining
            // time can be worked out for snapshots.
            reloadTimerDuration = Mathf.Max(0.01f, duration);
            reloadTimerStartedAt = weaponNow;
            magazineTimer.Start(reloadTimerDuration, weaponClock, false);
        }

        /// <summary>
        /// Zeroing the bookkeeping makes GetRemainingReloadTime return 0.
        /// </summary>
        private void StopUpdateReloading()
        {
            reloadTimerStartedAt = 0f;
            reloadTimerDuration = 0f;
            magazineTimer.Stop();
        }

        /// <summary>
        /// Captures the count, the reload flag and the time left on the current batch.
        /// </summary>
        public object CaptureRuntimeSnapshot()
        {
            return new WeaponMagazineRuntimeSnapshot(currentMagazine, isReloading, GetRemainingReloadTime());
        }

        /// <summary>
        /// Writes the backing fields directly, bypassing both setters, so no change event, run-key
        /// save or automatic reload fires; other snapshot types are ignored.
        /// </summary>
        public void RestoreRuntimeSnapshot(object snapshot)
        {
            if (snapshot is not WeaponMagazineRuntimeSnapshot magazineSnapshot)
                return;

            StopUpdateReloading();

            // Clamped against the current capacity, which may differ from the one at capture time.
            _currentMagazine = Mathf.Clamp(magazineSnapshot.CurrentMagazine, 0, modMaxMagazine);
            _isReloading = false;

            // Resumes only if a reload was running and there is room; a stored time of 0.7 s
            // resumes with a 0.7 s timer, and 0 restarts a full batch.
            if (!data.NeverReload && magazineSnapshot.IsReloading && _currentMagazine < modMaxMagazine)
            {
                _isReloading = true;
                StartUpdateReloading(magazineSnapshot.RemainingReloadTime > 0f ? magazineSnapshot.RemainingReloadTime : reloadTime);
            }

            UpdateUI();
        }

        /// <summary>
        /// Immutable record of the three values RestoreRuntimeSnapshot reads back.
        /// </summary>
        private readonly struct WeaponMagazineRuntimeSnapshot
        {
            public int CurrentMagazine { get; }
            public bool IsReloading { get; }
            public float RemainingReloadTime { get; }

            public WeaponMagazineRuntimeSnapshot(int currentMagazine, bool isReloading, float remainingReloadTime)
            {
                CurrentMagazine = currentMagazine;
                IsReloading = isReloading;
                RemainingReloadTime = remainingReloadTime;
            }
        }

        /// <summary>
        /// Duration minus elapsed weapon time, floored at 0: a 2 s batch started at 10 gives 0.5
        /// when weaponNow is 11.5.
        /// </summary>
        private float GetRemainingReloadTime()
        {
            if (!isReloading || reloadTimerDuration <= 0f)
                return 0f;

            return Mathf.Max(0f, reloadTimerDuration - (weaponNow - reloadTimerStartedAt));
        }

        /// <summary>
        /// Set by CheckMagazine just before it calls StartReloading, to choose whether a running
        /// reload restarts.
        /// </summary>
        private bool resetReloadTime;

        /// <summary>
        /// Timer callback that adds one batch; the setter clamps any overshoot.
        /// </summary>
        private void HandleReloadLogic()
        {
            if (!isReloading)
                return;

            currentMagazine += reloadMagazine;

            //当前设置填充时断电无法释放技能
            if (data.BreakWhenEmpty)
                weapon.SetBreak(false);
            
            // Reaching capacity ends the reload, otherwise the timer restarts for the next batch:
            // capacity 10 and batch 3 from 0 give 3, 6, 9, 10 over four ticks.
            if (currentMagazine >= modMaxMagazine)
            {
                isReloading = false;
            }
            else
            {
                StartUpdateReloading();
            }

            // Without PlayAudioWhenMax, feedback and audio play on every batch; with it, only when
            // the count reaches capacity.
            if (!data.PlayAudioWhenMax || (data.PlayAudioWhenMax && currentMagazine == modMaxMagazine))
            {
                POBAssetsUtilities.FeedBacks(data.ReloadFeedBacks, core);
                BaseEvent<SFXEvent, AudioInfo>.Trigger(data.ReloadAudio);
            }
        }


        /// <summary>
        /// Publishes count, capacity, reload time and flag keyed by weapon type, so listeners hear
        /// it for any weapon of that type.
        /// </summary>
        private void UpdateUI()
        {
            magazineInfoData.SetData(currentMagazine, modMaxMagazine, reloadTime, isReloading);
            SubjectEvent<WeaponMagazineChangeEvent, WeaponType, MagazineInfo>.Trigger(weapon.WeaponData.WeaponType, magazineInfoData);
        }
    }
}
