/*
 * Walks an object's instance fields by reflection and fills null List, Dictionary or HashSet
 * fields with new empty instances. It also descends into non-primitive struct fields and writes
 * each updated struct copy back into its parent field. One set of visited types is shared across
 * the whole recursion, so each type is walked at most once per call. DateTime, decimal and
 * Nullable struct fields are not descended into.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace DALROVO.POBUtilities
{
    public static class ReflectionHelper
    {
        /// <summary>
        /// 初始化任意对象实例的空引用类型字段
        /// 适用于ScriptableObject和普通类
        /// </summary>
        public static void InitializeFieldsForInstance(object instance)
        {
            // The visited-type set exists only for this call, so every top-level call starts
            // fresh.
            var processedTypes = new HashSet<Type>();
            // GetType is called on instance, so instance must not be null.
            InitializeFieldsForType(instance.GetType(), ref instance, processedTypes);
        }

        /// <summary>
        /// When instance is a boxed struct, SetValue changes that box in place. The caller then
        /// copies the box back into the parent field, which is how nested struct changes survive.
        /// </summary>
        private static void InitializeFieldsForType(Type type, ref object instance, HashSet<Type> processedTypes)
        {
            // The check is by type, not by field. If two fields share a struct type, only the
            // first one reached is walked.
            if (processedTypes.Contains(type)) return;
            processedTypes.Add(type);

            // 处理所有公共和非公共字段
            var fields = type.GetFields(BindingFlags.Instance |
                                      BindingFlags.Public |
                                      BindingFlags.NonPublic);

            // GetFields returns public and private fields of this type but not private fields
            // declared in base classes, so those are left untouched.
            foreach (var field in fields)
            {
                // 获取当前字段值
                object fieldValue = field.GetValue(instance);

                // 如果是空的引用类型
                if (fieldValue == null && !field.FieldType.IsValueType)
                {
                    // 特殊处理集合类型
                    if (field.FieldType.IsGenericType &&
                        (field.FieldType.GetGenericTypeDefinition() == typeof(List<>) ||
                         field.FieldType.GetGenericTypeDefinition() == typeof(Dictionary<,>) ||
                         field.FieldType.GetGenericTypeDefinition() == typeof(HashSet<>) ||
                         field.FieldType.IsArray))
                    {

                        // CreateInstance throws for a type with no public parameterless
                        // constructor. The catch turns that into a warning and moves on to the
                        // next field.
                        try
                        {
                            // 为集合类型创建新实例
                            object newInstance = Activator.CreateInstance(field.FieldType);
                            field.SetValue(instance, newInstance);
                        }
                        catch
                        {
                            Debug.LogWarning($"Unable to automatically initialize field {field.Name} in {type.Name}");
                        }
                    }
                }
                // 如果字段是值类型(如struct)但不是基本类型，递归初始化其字段
                else if (field.FieldType.IsValueType &&
                         !field.FieldType.IsPrimitive &&
                         field.FieldType != typeof(DateTime) &&
                         field.FieldType != typeof(decimal) &&
                         Nullable.GetUnderlyingType(field.FieldType) == null)
                {

                    // 递归初始化这个值类型实例的字段
                    InitializeFieldsForType(field.FieldType, ref fieldValue, processedTypes);

                    // 将处理过后的值写回
                    field.SetValue(instance, fieldValue);
                }
            }
        }
    }
}
