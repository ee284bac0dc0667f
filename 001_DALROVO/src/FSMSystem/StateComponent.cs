/*
 * Gives every state component the same lifecycle hooks, with empty defaults, so a state can call
 * all of them on any component. The generic base binds a component to its StateComponentData type.
 * Its Init stores the state, its data entry, the entity and its core, records the entity's
 * position, and only then calls SetReference. Shortcut properties read through entity and core on
 * each access.
 */
using DALROVO.CoreSystem;
using DALROVO.POBUtilities;
using UnityEngine;

namespace DALROVO.FSMSystem
{
	/// <summary>
	/// Base behavior attached to a state.<br/>
	/// Core references are always resolved through the owning core/root object;
	/// do not cache core, renderer, collider, or movement references across
	/// prefab instances.<br/>
	/// 挂在状态上的行为脚本。<br/>
	/// 核心引用必须从所属 core/root 对象解析，不能跨实例缓存。
	/// </summary>
	public abstract class StateComponent
	{
		public virtual void Init(State targetState, StateDataSO targetStateData, Entity targetEntity)
		{
		}
		
		public virtual void OnEnter()
		{
		}

		public virtual void OnExit()
		{
		}

		public virtual void OnLogicUpdate()
		{
		}

		public virtual void OnPhysicsUpdate()
		{
		}
		
		public virtual void OnAnimationEvent(AnimationEventType animationEventType)
		{
		}
		
		public virtual void OnSuperArmorEvent(SuperArmorLevel superArmorLevel)
		{
		}
	}

	public abstract class StateComponent<T> : StateComponent where T : StateComponentData
	{
		protected static EntityConfig config => ConfigInitSingleton<EntityConfig>.Current;
		protected T data { get; private set; }
		protected CoreSystem.Movement movement => entity.Movement;
		protected CollisionSenses collisionSenses => entity.CollisionSenses;
		protected Stats stats => entity.Stats;
		protected DamageReceiver damageReceiver => entity.DamageReceiver;
		protected KnockBackReceiver knockBackReceiver => entity.KnockBackReceiver;
		protected State state;
		protected StateDataSO stateData;
		protected Entity entity;
		protected Core core;
		
		protected Vector3 startPosition;

		/// <summary>
		/// Each access asks GameplayClock for the core's clock again rather than caching it.
		/// </summary>
		protected IGameplayClock StateClock => GameplayClock.For(core);
		protected float StateNow => StateClock.Now;
		protected float StateDeltaTime => StateClock.DeltaTime;
		protected float StateFixedDeltaTime => StateClock.FixedDeltaTime;
		
		public override void Init(State targetState, StateDataSO targetStateData, Entity targetEntity)
		{
			state = targetState;
			stateData = targetStateData;
			data = targetStateData.GetData<T>();
			entity = targetEntity;
			core = targetEntity.Core;
			
			// Captured at Init, not on each OnEnter.
			startPosition = entity.transform.position;
			
			// Called last, so overrides can already use data, core and entity.
			SetReference();
		}

		protected virtual void SetReference()
		{
		}
	}
}
