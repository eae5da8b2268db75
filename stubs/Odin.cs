// Stand-in for Odin Inspector's attributes (editor-only metadata; they do nothing at run time).
using System;

namespace Sirenix.OdinInspector
{
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public sealed class OnValueChangedAttribute : Attribute
    {
        public OnValueChangedAttribute(string action) { }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class ButtonAttribute : Attribute { }
}
