// Stand-in for Opsive's Behavior Designer (BehaviorDesigner.Runtime): shared variables, the values
// that a task's fields hold.
using UnityEngine;

namespace BehaviorDesigner.Runtime
{
    public abstract class SharedVariable
    {
        /// <summary>
        /// Only SetValue is declared in this stub; Behavior Designer's SharedVariable also has
        /// GetValue and a Name.
        /// </summary>
        public abstract void SetValue(object value);
    }

    public abstract class SharedVariable<T> : SharedVariable
    {
        protected T mValue;

        public T Value
        {
            get => mValue;
            set => mValue = value;
        }

        public override void SetValue(object value) => mValue = (T)value;
        public override string ToString() => mValue == null ? "null" : mValue.ToString();
    }

    public class SharedBool : SharedVariable<bool>
    {
        public static implicit operator SharedBool(bool value) => new SharedBool { mValue = value };
    }

    public class SharedInt : SharedVariable<int>
    {
        public static implicit operator SharedInt(int value) => new SharedInt { mValue = value };
    }

    public class SharedFloat : SharedVariable<float>
    {
        public static implicit operator SharedFloat(float value) => new SharedFloat { mValue = value };
    }

    public class SharedTransform : SharedVariable<Transform>
    {
        public static implicit operator SharedTransform(Transform value) => new SharedTransform { mValue = value };
    }

    public class SharedObject : SharedVariable<Object>
    {
        public static implicit operator SharedObject(Object value) => new SharedObject { mValue = value };
    }
}
