/*
 * Records that describe C classes and interfaces: types and names are plain C text, method bodies
 * are C statements held as text, and a class names the interfaces it implements by their names.
 */
namespace ExtendedLanguageCores;

public sealed record CObjectParameter(string Type, string Name);

public sealed record CObjectField(string Type, string Name);

public sealed record CObjectMethod(string ReturnType, string Name, IReadOnlyList<CObjectParameter> Parameters, string Body);

public sealed record CObjectInterface(string Name, IReadOnlyList<CObjectMethod> Methods);

public sealed record CObjectClass(string Name, IReadOnlyList<CObjectField> Fields, IReadOnlyList<CObjectMethod> Methods, IReadOnlyList<string> Interfaces);
