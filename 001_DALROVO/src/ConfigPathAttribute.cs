using System;

namespace DALROVO
{
    /// <summary>
    /// 标记 <see cref="ConfigLoadSingleton{T}"/> 派生类对应的 Resources 加载路径。
    /// 缺省时按 <c>Config/&lt;类型名&gt;</c> 拼接。
    /// <example>
    /// <code>
    /// [ConfigPath("Config/ExampleConfig")]
    /// public class ExampleConfig : ConfigLoadSingleton&lt;ExampleConfig&gt; { ... }
    /// </code>
    /// </example>
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public sealed class ConfigPathAttribute : Attribute
    {
        /// <summary>
        /// A path inside a Resources folder, with no extension.
        /// </summary>
        public string Path { get; }

        public ConfigPathAttribute(string path)
        {
            Path = path;
        }
    }
}
