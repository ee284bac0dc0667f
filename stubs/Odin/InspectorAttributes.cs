// Stand-in for Odin Inspector (Sirenix.OdinInspector): the inspector attributes the game uses.
// They only mark members for the editor's inspector; outside the editor they have no effect.
using System;

namespace Sirenix.OdinInspector
{
    [AttributeUsage(AttributeTargets.All, AllowMultiple = true)]
    public sealed class ShowIfAttribute : Attribute
    {
        public string Condition;
        public ShowIfAttribute(string condition) { Condition = condition; }
    }

    [AttributeUsage(AttributeTargets.All, AllowMultiple = true)]
    public sealed class LabelTextAttribute : Attribute
    {
        public string Text;
        public LabelTextAttribute(string text) { Text = text; }
    }

    [AttributeUsage(AttributeTargets.All, AllowMultiple = true)]
    public sealed class ValueDropdownAttribute : Attribute
    {
        public string ValuesGetter;
        public bool AppendNextDrawer;
        public bool FlattenTreeView;
        public ValueDropdownAttribute(string valuesGetter) { ValuesGetter = valuesGetter; }
    }

    [AttributeUsage(AttributeTargets.All, AllowMultiple = true)]
    public sealed class ValidateInputAttribute : Attribute
    {
        public string Condition;
        public string DefaultMessage;
        public ValidateInputAttribute(string condition, string defaultMessage = null) { Condition = condition; DefaultMessage = defaultMessage; }
    }

    [AttributeUsage(AttributeTargets.All, AllowMultiple = true)]
    public sealed class InfoBoxAttribute : Attribute
    {
        public string Message;
        public string VisibleIf;
        /// <summary>
        /// Only the message is taken here, and VisibleIf can be set only as a named field; Odin's
        /// constructor also accepts a message type and the member that decides visibility.
        /// </summary>
        public InfoBoxAttribute(string message) { Message = message; }
    }

    [AttributeUsage(AttributeTargets.All)]
    public sealed class ShowInInspectorAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.All)]
    public sealed class DisableInEditModeAttribute : Attribute { }
}
