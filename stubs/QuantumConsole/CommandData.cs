// Stand-in for Quantum Console (QFSW.QC): one entry of the command table (a method, or a property or
// field read or written), with the count of trailing default parameters it fills in itself.
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace QFSW.QC
{
    public class CommandData
    {
        public string CommandName { get; }
        public string CommandDescription { get; }
        public bool HasDescription => !string.IsNullOrWhiteSpace(CommandDescription);
        public MemberInfo Member { get; }
        public MonoTargetType MonoTarget { get; }
        public bool IsStatic { get; }
        /// <summary>The parameters typed by the user, in order.</summary>
        public ParameterInfo[] Parameters { get; }
        public Type[] ParamTypes { get; }
        public int ParamCount => ParamTypes.Length;
        /// <summary>How many trailing optional parameters this entry fills with their defaults (0 for the full form).</summary>
        public int DefaultParameterCount { get; }
        public bool IsUnique => DefaultParameterCount == 0;

        internal CommandData(string name, string description, MemberInfo member, MonoTargetType target, bool isStatic,
            ParameterInfo[] parameters, Type[] paramTypes, int defaultCount)
        {
            CommandName = name;
            CommandDescription = description ?? "";
            Member = member;
            MonoTarget = target;
            IsStatic = isStatic;
            Parameters = parameters;
            ParamTypes = paramTypes;
            DefaultParameterCount = defaultCount;
        }

        /// <summary>The parameters' names, optional ones in brackets.</summary>
        public string ParameterSignature => string.Join(" ", Enumerable.Range(0, ParamCount).Select(i =>
        {
            string name = Parameters?[i].Name ?? "value";
            bool optional = Parameters != null && Parameters[i].HasDefaultValue && Member is MethodInfo;
            return optional ? $"[{name}]" : name;
        }));

        public string CommandSignature => ParamCount == 0 ? CommandName : $"{CommandName} {ParameterSignature}";

        public override string ToString() => CommandSignature;

        /// <summary>Runs the command with converted arguments and returns what it returns (null for none).</summary>
        public object Invoke(object[] args)
        {
            // Quantum Console's Invoke also takes the generic type arguments of a generic command;
            // this stub takes only the converted values, since generic methods never enter the
            // table here.
            object target = null;
            Type declaring = Member.DeclaringType;
            if (!IsStatic)
            {
                if (!typeof(UnityEngine.Object).IsAssignableFrom(declaring))
                    throw new InvalidOperationException($"'{CommandName}' is an instance member of {declaring.Name}, which is not a UnityEngine.Object.");
                target = UnityEngine.Object.FindObjectOfType(declaring);
                if (target == null)
                    throw new InvalidOperationException($"Could not find an active instance of {declaring.Name} to run '{CommandName}' on.");
            }

            try
            {
                switch (Member)
                {
                    case MethodInfo method:
                        var all = method.GetParameters();
                        var full = new object[all.Length];
                        Array.Copy(args, full, args.Length);
                        for (int i = args.Length; i < all.Length; i++)
                            full[i] = DefaultOf(all[i]);
                        return Unwrap(method.ReturnType, method.Invoke(target, full));
                    case PropertyInfo property when args.Length == 0:
                        return property.GetValue(target);
                    case PropertyInfo property:
                        property.SetValue(target, args[0]);
                        return null;
                    case FieldInfo field when args.Length == 0:
                        return field.GetValue(target);
                    case FieldInfo field:
                        field.SetValue(target, args[0]);
                        return null;
                }
            }
            catch (TargetInvocationException e) when (e.InnerException != null)
            {
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
            }
            return null;
        }

        private static object DefaultOf(ParameterInfo parameter)
        {
            object value = parameter.DefaultValue;
            if (value is DBNull or Missing || value == null) return null;
            Type type = Nullable.GetUnderlyingType(parameter.ParameterType) ?? parameter.ParameterType;
            return type.IsEnum && value.GetType() != type ? Enum.ToObject(type, value) : value;
        }

        /// <summary>Fire-and-forget async results (Task, UniTask, UniTaskVoid) run on; they print nothing.</summary>
        private static object Unwrap(Type returnType, object result)
        {
            if (returnType == typeof(void)) return null;
            // Here a Task<T>, or any other generic return type, comes back as the task object
            // itself, and a plain Task is dropped at once without being awaited; Quantum Console
            // awaits async commands and logs a Task<T>'s result when it completes.
            if (!returnType.IsGenericType && (typeof(System.Threading.Tasks.Task).IsAssignableFrom(returnType)
                || returnType.Name == "UniTask" || returnType.Name == "UniTaskVoid"))
                return null;
            return result;
        }
    }
}
