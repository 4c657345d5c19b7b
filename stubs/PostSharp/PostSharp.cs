// Stand-in for PostSharp, which is not served here: only the types the project names, so its
// aspect attributes compile. Nothing is woven; the inline Trace calls are what logs.
using System;
using System.Reflection;

namespace PostSharp.Aspects
{
    /// <summary>What a method aspect is told about the call it wraps.</summary>
    public class MethodExecutionArgs
    {
        public MethodBase Method { get; set; }
        public Exception Exception { get; set; }
    }
}

namespace PostSharp.Aspects.Dependencies
{
    public enum AspectDependencyAction { Require }

    public enum AspectDependencyPosition { Before }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class AspectTypeDependencyAttribute : Attribute
    {
        public AspectTypeDependencyAttribute(AspectDependencyAction action, AspectDependencyPosition position, Type aspectType)
        {
        }
    }
}

namespace PostSharp.Extensibility
{
    [AttributeUsage(AttributeTargets.Class)]
    public class AspectDescriptionAttribute : Attribute
    {
        public AspectDescriptionAttribute(string description)
        {
        }
    }
}
