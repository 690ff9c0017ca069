using Attribute = System.Attribute;

namespace System.Runtime.CompilerServices;

/// <summary>
/// Indicates which version of C# ref safety rules were used to compile a module.
/// </summary>
[AttributeUsage(AttributeTargets.Module, AllowMultiple = false, Inherited = false)]
internal sealed class RefSafetyRulesAttribute : Attribute
{
    /// <summary>
    /// The version of the ref safety rules.
    /// </summary>
    public readonly int Version;

    /// <summary>
    /// Creates a new instance of the <see cref="RefSafetyRulesAttribute" />.
    /// </summary>
    /// <param name="version">The version.</param>
    public RefSafetyRulesAttribute(int version) => this.Version = version;
}
