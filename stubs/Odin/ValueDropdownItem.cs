// Stand-in for Odin Inspector (Sirenix.OdinInspector): an entry of a value dropdown, its text and value.
namespace Sirenix.OdinInspector
{
    public struct ValueDropdownItem<T>
    {
        public string Text;
        public T Value;

        public ValueDropdownItem(string text, T value) { Text = text; Value = value; }

        public override string ToString() => Text ?? Value?.ToString() ?? "";
    }
}
