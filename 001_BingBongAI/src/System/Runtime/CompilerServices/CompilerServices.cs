/*
 * Declares, as internal types, attributes that the C# compiler or the runtime finds by their full
 * names, so the language features tied to them work even when the target framework does not define
 * them. None of the types holds logic. Each constructor and property only carries a value given
 * where the attribute is used, and each AttributeUsage limits where it may be placed.
 */
namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// AllowMultiple is true so that one assembly can name several other assemblies, with one
    /// attribute per assembly name.
    /// </summary>
    [global::System.AttributeUsage(global::System.AttributeTargets.Assembly, AllowMultiple = true)]
    internal sealed class IgnoresAccessChecksToAttribute : global::System.Attribute
    {
        /// <summary>
        /// The argument is not stored, because the name is read from the attribute's metadata
        /// rather than from an instance.
        /// </summary>
        public IgnoresAccessChecksToAttribute(string assemblyName)
        {
        }
    }
}

namespace System.Diagnostics.CodeAnalysis
{
    [global::System.AttributeUsage(global::System.AttributeTargets.Parameter, Inherited = false)]
    [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    internal sealed class ConstantExpectedAttribute : global::System.Attribute
    {
        /// <summary>
        /// Min and Max are typed object so that a bound of any constant type can be given.
        /// </summary>
        public object? Min { get; set; }
        public object? Max { get; set; }
    }

    [global::System.AttributeUsage(global::System.AttributeTargets.Constructor, AllowMultiple = false, Inherited = false)]
    [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    internal sealed class SetsRequiredMembersAttribute : global::System.Attribute { }

    [global::System.AttributeUsage(global::System.AttributeTargets.Method | global::System.AttributeTargets.Property | global::System.AttributeTargets.Parameter, AllowMultiple = false, Inherited = false)]
    [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    internal sealed class UnscopedRefAttribute : global::System.Attribute { }
}

namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// Among otherwise applicable overloads, a higher Priority is preferred, and the value is fixed
    /// once by the constructor.
    /// </summary>
    [global::System.AttributeUsage(global::System.AttributeTargets.Constructor | global::System.AttributeTargets.Method | global::System.AttributeTargets.Property, AllowMultiple = false, Inherited = false)]
    [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    internal sealed class OverloadResolutionPriorityAttribute : global::System.Attribute
    {
        public OverloadResolutionPriorityAttribute(int priority)
        {
            this.Priority = priority;
        }

        public int Priority { get; }
    }

    [global::System.AttributeUsage(global::System.AttributeTargets.Class | global::System.AttributeTargets.Struct, AllowMultiple = false, Inherited = false)]
    [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    internal sealed class InterpolatedStringHandlerAttribute : global::System.Attribute { }

    /// <summary>
    /// The compiler applies this itself to types and members declared with required, so it is not
    /// written by hand.
    /// </summary>
    [global::System.AttributeUsage(global::System.AttributeTargets.Class | global::System.AttributeTargets.Struct | global::System.AttributeTargets.Field | global::System.AttributeTargets.Property, AllowMultiple = false, Inherited = false)]
    [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    internal sealed class RequiredMemberAttribute : global::System.Attribute { }

    /// <summary>
    /// A method with this attribute runs once, before other code in the module.
    /// </summary>
    [global::System.AttributeUsage(global::System.AttributeTargets.Method, Inherited = false)]
    [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    internal sealed class ModuleInitializerAttribute : global::System.Attribute { }

    /// <summary>
    /// This marks ref readonly parameters, and EditorBrowsable Never hides it from code completion.
    /// </summary>
    [global::System.AttributeUsage(global::System.AttributeTargets.Parameter, Inherited = false)]
    [global::System.ComponentModel.EditorBrowsable(global::System.ComponentModel.EditorBrowsableState.Never)]
    [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    internal sealed class RequiresLocationAttribute : global::System.Attribute { }
}
