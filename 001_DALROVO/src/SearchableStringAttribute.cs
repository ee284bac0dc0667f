/*
 * Attribute for fields only that names, as a string, a method that provides searchable string
 * values, with an optional type to find it on. It stores the two values and does no lookup itself.
 */
using System;
using Sirenix.OdinInspector;

namespace DALROVO
{
    /// <summary>
    /// 在字段上声明可搜索的字符串成员
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class SearchableStringAttribute : Attribute
    {
        /// <summary>
        /// 获取, 提供方法名
        /// </summary>
        public string ProviderMethodName { get; }

        /// <summary>
        /// 获取, 提供方法类型
        /// </summary>
        public Type ProviderType { get; }

        public SearchableStringAttribute(string providerMethodName)
        {
            // This constructor leaves ProviderType null.
            ProviderMethodName = providerMethodName;
        }

        public SearchableStringAttribute(string providerMethodName, Type providerType)
        {
            ProviderMethodName = providerMethodName;
            ProviderType = providerType;
        }
    }
}
