namespace Microsoft.CodeAnalysis;

/// <summary>
/// Specifies that the type is referenced in the output assembly as an embedded type.
/// </summary>
internal sealed class EmbeddedAttribute : System.Attribute { }
