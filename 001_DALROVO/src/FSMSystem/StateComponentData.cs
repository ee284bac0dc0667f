/*
 * Links each serializable data class, through GetComponentType, to the StateComponent type it
 * configures.
 */
using DALROVO.POBUtilities;

namespace DALROVO.FSMSystem
{
	[System.Serializable]
	public abstract class StateComponentData
	{
		public abstract System.Type GetComponentType();

		protected StateComponentData()
		{
			// Field initializers of the derived class have already run by the time this base
			// constructor body executes.
			ReflectionHelper.InitializeFieldsForInstance(this);
		}
	}

	[System.Serializable]
	public class StateComponentData<T> : StateComponentData where T : StateComponent
	{
		public override System.Type GetComponentType()
		{
			return typeof(T);
		}
	}
}
