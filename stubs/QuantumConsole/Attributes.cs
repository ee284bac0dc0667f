// Stand-in for Quantum Console (QFSW.QC): the attributes that declare commands, and their platform and
// target options.
using System;

namespace QFSW.QC
{
    /// <summary>The platforms a command is registered on. The start plays a standalone player build.</summary>
    [Flags]
    public enum CommandPlatform
    {
        None = 0,
        Editor = 1,
        Standalone = 2,
        /// <summary>Any player build (not the editor).</summary>
        Builder = 4,
        AllPlatforms = ~0
    }

    /// <summary>How a command on an instance member finds its target.</summary>
    public enum MonoTargetType
    {
        /// <summary>The one live instance of the declaring class, found with Object.FindObjectOfType.</summary>
        Single
    }

    /// <summary>Declares a method, property or field as a console command.</summary>
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = true)]
    public class CommandAttribute : Attribute
    {
        public string Alias { get; }
        public string Description { get; set; }
        public CommandPlatform SupportedPlatforms { get; }
        public MonoTargetType MonoTarget { get; }

        public CommandAttribute(string aliasOverride = "", string description = "",
            CommandPlatform supportedPlatforms = CommandPlatform.AllPlatforms, MonoTargetType targetType = MonoTargetType.Single)
        {
            Alias = aliasOverride ?? "";
            Description = description ?? "";
            SupportedPlatforms = supportedPlatforms;
            MonoTarget = targetType;
        }

        public CommandAttribute(string aliasOverride, MonoTargetType targetType, CommandPlatform supportedPlatforms = CommandPlatform.AllPlatforms)
            : this(aliasOverride, "", supportedPlatforms, targetType) { }

        public CommandAttribute(string aliasOverride, string description, MonoTargetType targetType, CommandPlatform supportedPlatforms = CommandPlatform.AllPlatforms)
            : this(aliasOverride, description, supportedPlatforms, targetType) { }
    }

    /// <summary>Gives a command its description (overrides the one given in [Command]).</summary>
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Field)]
    public sealed class CommandDescriptionAttribute : Attribute
    {
        public string Description { get; }
        public CommandDescriptionAttribute(string description) => Description = description;
    }

    /// <summary>Describes one parameter of a command.</summary>
    [AttributeUsage(AttributeTargets.Parameter)]
    public sealed class CommandParameterDescriptionAttribute : Attribute
    {
        public string Description { get; }
        public CommandParameterDescriptionAttribute(string description) => Description = description;
    }
}
