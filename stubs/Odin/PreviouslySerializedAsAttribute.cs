// Stand-in for Odin Serializer (Sirenix.Serialization): names the member's former serialized name.
// Only Odin's editor-time serializer reads it; the data here is not Odin-serialized.
using System;

namespace Sirenix.Serialization
{
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property, AllowMultiple = false)]
    public sealed class PreviouslySerializedAsAttribute : Attribute
    {
        public string Name { get; }
        public PreviouslySerializedAsAttribute(string name) { Name = name; }
    }
}
