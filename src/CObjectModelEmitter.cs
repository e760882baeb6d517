/*
 * Turns interface and class descriptions into one C translation unit that implements dynamic
 * dispatch by hand. Emit first runs Validate, which throws ArgumentException on any bad name or
 * type, duplicate, unknown interface or unmatched signature, so the writing phase looks
 * declarations up without further checks. Output follows a fixed order: forward typedefs, then
 * each interface's vtable and two-pointer struct, then class structs with method prototypes, then
 * method definitions, and last, for each class and interface pair, forwarding thunks, a constant
 * vtable and an _as_ conversion function.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace ExtendedLanguageCores;

/// <summary>Emits portable C vtables and non-virtual class functions.</summary>
public static class CObjectModelEmitter
{
    /// <summary>
    /// Names are interpolated into C without escaping, so this check is what keeps each one to a
    /// single identifier token; keywords are not excluded.
    /// </summary>
    private static readonly Regex IdentifierPattern = new("^[A-Za-z_][A-Za-z0-9_]*$", RegexOptions.CultureInvariant);
    /// <summary>
    /// Accepts an optional const, one identifier and any number of stars, so "const char *" passes
    /// while "unsigned int", arrays and function pointers do not. Types are later compared as exact
    /// text, so "int*" and "int *" differ.
    /// </summary>
    private static readonly Regex TypePattern = new("^(?:const\\s+)?[A-Za-z_][A-Za-z0-9_]*(?:\\s*\\*)*$", RegexOptions.CultureInvariant);

    /// <summary>Validates and emits a standalone translation unit.</summary>
    public static string Emit(IReadOnlyList<CObjectInterface> interfaces, IReadOnlyList<CObjectClass> classes)
    {
        ArgumentNullException.ThrowIfNull(interfaces);
        ArgumentNullException.ThrowIfNull(classes);
        Validate(interfaces, classes);

        var output = new StringBuilder("#include <stddef.h>\n\n");
        // Forward typedefs for every class come first so any field or parameter type can name a
        // class pointer whatever the declaration order.
        foreach (var item in classes) output.Append("typedef struct ").Append(item.Name).Append(' ').Append(item.Name).AppendLine(";");
        foreach (var interfaceDeclaration in interfaces)
        {
            output.Append("typedef struct ").Append(interfaceDeclaration.Name).Append(' ').Append(interfaceDeclaration.Name).AppendLine(";");
            output.Append("typedef struct ").Append(interfaceDeclaration.Name).AppendLine("_vtable {");
            // C forbids a struct with no members, so an interface without methods gets a one-byte
            // placeholder; empty classes get the same below.
            if (interfaceDeclaration.Methods.Count == 0) output.AppendLine("    unsigned char _marker;");
            foreach (var method in interfaceDeclaration.Methods)
                output.Append("    ").Append(method.ReturnType).Append(" (*").Append(method.Name).Append(")(void *instance").Append(FormatParameterTypes(method.Parameters)).AppendLine(");");
            output.Append("} ").Append(interfaceDeclaration.Name).AppendLine("_vtable;");
            // An interface value is a pair of the class's vtable and the object it dispatches to,
            // filled in by the _as_ functions at the end.
            output.Append("struct ").Append(interfaceDeclaration.Name).AppendLine(" {");
            output.Append("    const ").Append(interfaceDeclaration.Name).AppendLine("_vtable *vtable;");
            output.AppendLine("    void *instance;");
            output.AppendLine("};");
        }
        foreach (var item in classes)
        {
            output.Append("struct ").Append(item.Name).AppendLine(" {");
            if (item.Fields.Count == 0) output.AppendLine("    unsigned char _marker;");
            foreach (var field in item.Fields) output.Append("    ").Append(field.Type).Append(' ').Append(field.Name).AppendLine(";");
            output.AppendLine("};");
            // Prototypes for a class's methods come before any definition, so a body may call any
            // class's methods whatever order the definitions take.
            foreach (var method in item.Methods)
                output.Append(method.ReturnType).Append(' ').Append(item.Name).Append('_').Append(method.Name).Append('(').Append(item.Name).Append(" *self").Append(FormatParameters(method.Parameters)).AppendLine(");");
        }
        output.AppendLine();
        foreach (var item in classes)
            foreach (var method in item.Methods)
            {
                output.Append(method.ReturnType).Append(' ').Append(item.Name).Append('_').Append(method.Name).Append('(').Append(item.Name).Append(" *self")
                    .Append(FormatParameters(method.Parameters)).AppendLine(") {");
                // Carriage returns are stripped so CRLF bodies split like LF ones; blank lines are
                // dropped, and the text is copied without being checked as C.
                foreach (var line in method.Body.Replace("\r", string.Empty, StringComparison.Ordinal).Split('\n'))
                    if (line.Length > 0) output.Append("    ").AppendLine(line);
                output.AppendLine("}");
            }
        foreach (var item in classes)
            foreach (var interfaceName in item.Interfaces)
            {
                // Single cannot fail here because Validate already rejected unknown and duplicate
                // type names.
                var interfaceDeclaration = interfaces.Single(candidate => candidate.Name == interfaceName);
                foreach (var requiredMethod in interfaceDeclaration.Methods)
                {
                    // Parameter names may differ between class and interface, so the thunk is
                    // written with the interface's names.
                    var implementation = FindImplementation(item, requiredMethod);
                    output.Append("static ").Append(requiredMethod.ReturnType).Append(' ').Append(item.Name).Append('_').Append(interfaceName).Append('_').Append(requiredMethod.Name).Append("(void *self")
                        .Append(FormatParameters(requiredMethod.Parameters)).AppendLine(") {");
                    // The thunk casts the void * receiver back to the class and forwards the
                    // arguments in order, for example Square_scaled((Square *)self, factor).
                    var call = $"{item.Name}_{implementation.Name}(({item.Name} *)self{FormatArguments(requiredMethod.Parameters)})";
                    output.Append("    ");
                    // Only the exact text void suppresses return; "void *" still returns a value.
                    if (requiredMethod.ReturnType != "void") output.Append("return ");
                    output.Append(call).AppendLine(";");
                    output.AppendLine("}");
                }
                output.Append("static const ").Append(interfaceName).Append("_vtable ").Append(item.Name).Append('_').Append(interfaceName).AppendLine("_vtable = {");
                foreach (var requiredMethod in interfaceDeclaration.Methods)
                    output.Append("    .").Append(requiredMethod.Name).Append(" = ").Append(item.Name).Append('_').Append(interfaceName).Append('_').Append(requiredMethod.Name).AppendLine(",");
                output.AppendLine("};");
                // The returned value keeps only a pointer to the object, so the object must
                // outlive the interface value.
                output.Append("static inline ").Append(interfaceName).Append(' ').Append(item.Name).Append("_as_").Append(interfaceName).Append('(').Append(item.Name).AppendLine(" *instance) {");
                output.Append("    return (").Append(interfaceName).Append("){ &").Append(item.Name).Append('_').Append(interfaceName).AppendLine("_vtable, instance };");
                output.AppendLine("}");
            }
        return output.ToString();
    }

    /// <summary>
    /// Interfaces and classes share one name set because both become typedef names in the same C
    /// scope.
    /// </summary>
    private static void Validate(IReadOnlyList<CObjectInterface> interfaces, IReadOnlyList<CObjectClass> classes)
    {
        var names = new HashSet<string>(StringComparer.Ordinal);
        foreach (var item in interfaces)
        {
            ValidateIdentifier(item.Name, "interface");
            if (!names.Add(item.Name)) throw new ArgumentException($"Duplicate object-model type '{item.Name}'.");
            ValidateMethods(item.Methods, item.Name);
        }
        foreach (var item in classes)
        {
            ValidateIdentifier(item.Name, "class");
            if (!names.Add(item.Name)) throw new ArgumentException($"Duplicate object-model type '{item.Name}'.");
            ValidateMethods(item.Methods, item.Name);
            var fields = new HashSet<string>(StringComparer.Ordinal);
            foreach (var field in item.Fields) { ValidateType(field.Type); ValidateIdentifier(field.Name, "field"); if (!fields.Add(field.Name)) throw new ArgumentException($"Duplicate field '{field.Name}' in class '{item.Name}'."); }
            // Each listed interface emits thunks, a vtable and an _as_ function named from the
            // class and interface, so a repeat would define them twice.
            if (item.Interfaces.Distinct(StringComparer.Ordinal).Count() != item.Interfaces.Count) throw new ArgumentException($"Class '{item.Name}' lists an interface more than once.");
            foreach (var interfaceName in item.Interfaces)
            {
                var interfaceDeclaration = interfaces.SingleOrDefault(candidate => candidate.Name == interfaceName)
                    ?? throw new ArgumentException($"Class '{item.Name}' implements unknown interface '{interfaceName}'.");
                // Called only for its exception: every interface method needs a matching class
                // method.
                foreach (var method in interfaceDeclaration.Methods) FindImplementation(item, method);
            }
        }
    }

    /// <summary>
    /// Unique method names per owner keep FindImplementation's SingleOrDefault from throwing.
    /// </summary>
    private static void ValidateMethods(IReadOnlyList<CObjectMethod> methods, string owner)
    {
        var names = new HashSet<string>(StringComparer.Ordinal);
        foreach (var method in methods)
        {
            ValidateType(method.ReturnType); ValidateIdentifier(method.Name, "method");
            if (!names.Add(method.Name)) throw new ArgumentException($"Duplicate method '{method.Name}' in '{owner}'.");
            var parameterNames = new HashSet<string>(StringComparer.Ordinal);
            foreach (var parameter in method.Parameters)
            {
                ValidateType(parameter.Type); ValidateIdentifier(parameter.Name, "parameter");
                // self is reserved because every class function and thunk already takes a self parameter.
                if (parameter.Name == "self" || !parameterNames.Add(parameter.Name)) throw new ArgumentException($"Duplicate or reserved parameter name '{parameter.Name}' in '{owner}.{method.Name}'.");
            }
            // Bodies may be empty, as interface methods are, but not null, since Emit splits the
            // body text.
            ArgumentNullException.ThrowIfNull(method.Body);
        }
    }

    private static CObjectMethod FindImplementation(CObjectClass item, CObjectMethod required)
    {
        var method = item.Methods.SingleOrDefault(method => method.Name == required.Name);
        if (method is null || method.ReturnType != required.ReturnType || !SameParameters(method.Parameters, required.Parameters))
            throw new ArgumentException($"Class '{item.Name}' does not implement '{required.Name}' with the signature declared by its interface.");
        return method;
    }

    /// <summary>
    /// Compares the count and each type as exact ordinal text; names are ignored.
    /// </summary>
    private static bool SameParameters(IReadOnlyList<CObjectParameter> left, IReadOnlyList<CObjectParameter> right) =>
        left.Count == right.Count && left.Zip(right).All(pair => pair.First.Type == pair.Second.Type);

    private static void ValidateIdentifier(string value, string kind)
    {
        if (!IdentifierPattern.IsMatch(value)) throw new ArgumentException($"Invalid C {kind} identifier '{value}'.");
    }

    private static void ValidateType(string value)
    {
        if (!TypePattern.IsMatch(value)) throw new ArgumentException($"Invalid C object-model type '{value}'.");
    }

    /// <summary>
    /// Each element is prefixed with a comma and space because these lists follow the receiver
    /// parameter; an empty list yields an empty string.
    /// </summary>
    private static string FormatParameterTypes(IReadOnlyList<CObjectParameter> parameters) => string.Concat(parameters.Select(parameter => ", " + parameter.Type));
    private static string FormatParameters(IReadOnlyList<CObjectParameter> parameters) => string.Concat(parameters.Select(parameter => ", " + parameter.Type + " " + parameter.Name));
    private static string FormatArguments(IReadOnlyList<CObjectParameter> parameters) => string.Concat(parameters.Select(parameter => ", " + parameter.Name));
}
