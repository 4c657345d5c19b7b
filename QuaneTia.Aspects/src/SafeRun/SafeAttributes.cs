using System;

namespace QuaneTia.Aspects.SafeRun
{
    public enum SafetyLevel
    {
        FunctionOrComponent
    }

    /// <summary>
    /// Marks a member that should not let an exception escape. Declared only: no weaver runs.
    /// </summary>
    [Serializable]
    public class SafeAttribute : Attribute
    {
        public SafeAttribute()
        {
        }

        public SafeAttribute(SafetyLevel level)
        {
        }
    }

    /// <summary>
    /// How a safe member's exception is handled. Declared only.
    /// </summary>
    [Serializable]
    public class SafeErrorHandlingAttribute : Attribute
    {
        public bool PropagateException { get; set; }
        public bool IgnoreException { get; set; }
    }
}
