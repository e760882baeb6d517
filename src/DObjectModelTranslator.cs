/*
 * Translates one narrow D-like program shape into C by matching it with regular expressions and
 * passing the pieces to CObjectModelEmitter. Translate accepts only an interface with one int
 * method taking one int, a class implementing it with one int field, a constructor storing its
 * argument in that field, a method returning the field plus or times its argument, and a main that
 * constructs the class and writelns one call. Any other shape, or any text left over once the
 * recognized pieces are cut out, throws a LanguageSyntaxException. The emitted C main calls the
 * method through the interface vtable and prints the result.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using LanguageCore;

namespace ExtendedLanguageCores;

/// <summary>Deliberately small source-to-source bridge: one declaration family, one observable program.</summary>
internal static class DObjectModelTranslator
{
    /// <summary>
    /// Body groups here and below use [^{}]*, so a body containing any brace does not match.
    /// </summary>
    private static readonly Regex InterfacePattern = new(
        @"\binterface\s+(?<name>[A-Za-z_][A-Za-z0-9_]*)\s*\{(?<body>[^{}]*)\}",
        RegexOptions.CultureInvariant);
    /// <summary>
    /// The match ends at the class's opening brace, where FindClosingBrace starts counting; exactly
    /// one base name is allowed.
    /// </summary>
    private static readonly Regex ClassHeaderPattern = new(
        @"\bclass\s+(?<name>[A-Za-z_][A-Za-z0-9_]*)\s*:\s*(?<interface>[A-Za-z_][A-Za-z0-9_]*)\s*\{",
        RegexOptions.CultureInvariant);
    private static readonly Regex InterfaceMethodPattern = new(
        @"\bint\s+(?<name>[A-Za-z_][A-Za-z0-9_]*)\s*\(\s*int\s+(?<parameter>[A-Za-z_][A-Za-z0-9_]*)\s*\)\s*;",
        RegexOptions.CultureInvariant);
    private static readonly Regex FieldPattern = new(@"\bint\s+(?<name>[A-Za-z_][A-Za-z0-9_]*)\s*;", RegexOptions.CultureInvariant);
    private static readonly Regex MethodPattern = new(
        @"\bint\s+(?<name>[A-Za-z_][A-Za-z0-9_]*)\s*\(\s*int\s+(?<parameter>[A-Za-z_][A-Za-z0-9_]*)\s*\)\s*\{(?<body>[^{}]*)\}",
        RegexOptions.CultureInvariant);
    private static readonly Regex ConstructorPattern = new(
        @"\bthis\s*\(\s*int\s+(?<parameter>[A-Za-z_][A-Za-z0-9_]*)\s*\)\s*\{(?<body>[^{}]*)\}",
        RegexOptions.CultureInvariant);
    private static readonly Regex ConstructorAssignmentPattern = new(
        @"\bthis\.(?<field>[A-Za-z_][A-Za-z0-9_]*)\s*=\s*(?<parameter>[A-Za-z_][A-Za-z0-9_]*)\s*;",
        RegexOptions.CultureInvariant);
    private static readonly Regex ReturnedExpressionPattern = new(
        @"return\s+this\.(?<field>[A-Za-z_][A-Za-z0-9_]*)\s*(?<operator>[+*])\s*(?<parameter>[A-Za-z_][A-Za-z0-9_]*)\s*;",
        RegexOptions.CultureInvariant);
    /// <summary>
    /// The backreference makes writeln use the same variable the auto declaration introduced; both
    /// numbers are decimal literals with an optional minus.
    /// </summary>
    private static readonly Regex MainPattern = new(
        @"\bvoid\s+main\s*\(\s*\)\s*\{\s*auto\s+(?<variable>[A-Za-z_][A-Za-z0-9_]*)\s*=\s*new\s+(?<class>[A-Za-z_][A-Za-z0-9_]*)\s*\(\s*(?<value>-?\d+)\s*\)\s*;\s*writeln\s*\(\s*\k<variable>\s*\.\s*(?<method>[A-Za-z_][A-Za-z0-9_]*)\s*\(\s*(?<argument>-?\d+)\s*\)\s*\)\s*;\s*\}",
        RegexOptions.Singleline | RegexOptions.CultureInvariant);

    /// <summary>
    /// Translated, this builds a Square with side 3 and prints 3 * 2, that is 6.
    /// </summary>
    public const string Example =
        "interface Scalable {\r\n    int scaled(int factor);\r\n}\r\n" +
        "class Square : Scalable {\r\n    int side;\r\n    this(int size) { this.side = size; }\r\n    int scaled(int factor) { return this.side * factor; }\r\n}\r\n" +
        "void main() {\r\n    auto square = new Square(3);\r\n    writeln(square.scaled(2));\r\n}";

    public static string Translate(string source)
    {
        // Match finds only the first occurrence of each; extra declarations are rejected later by
        // the leftover checks.
        var interfaceMatch = InterfacePattern.Match(source);
        var classHeader = ClassHeaderPattern.Match(source);
        var main = MainPattern.Match(source);
        if (!interfaceMatch.Success || !classHeader.Success || !main.Success)
            throw Unsupported("Expected one interface, one implementing class, and a main that constructs the class and writes a method result.");

        var className = classHeader.Groups["name"].Value;
        var interfaceName = interfaceMatch.Groups["name"].Value;
        var implementedInterface = classHeader.Groups["interface"].Value;
        if (!string.Equals(interfaceName, implementedInterface, StringComparison.Ordinal)) throw Unsupported("The class must implement the declared interface.");

        var classBodyStart = classHeader.Index + classHeader.Length;
        // classBodyStart - 1 is the brace that ends the header match, so depth starts at one
        // there; the slice excludes both braces.
        var classBodyEnd = FindClosingBrace(source, classBodyStart - 1);
        var classBody = source[classBodyStart..classBodyEnd];
        var methodMatch = MethodPattern.Match(classBody);
        var constructorMatch = ConstructorPattern.Match(classBody);
        var interfaceMethodMatch = InterfaceMethodPattern.Match(interfaceMatch.Groups["body"].Value);
        var fieldMatches = FieldPattern.Matches(classBody);
        // Exactly one field is required, while the method and constructor matches are only the
        // first; a second of either stays in the body and fails the leftover check.
        if (!methodMatch.Success || !constructorMatch.Success || !interfaceMethodMatch.Success || fieldMatches.Count != 1)
            throw Unsupported("The class and interface must declare one int field, one int method with one int parameter, and a one-int constructor.");

        // Whitespace-insensitive equality makes the interface body consist of nothing but that one
        // signature.
        if (RemoveWhitespace(interfaceMatch.Groups["body"].Value) != RemoveWhitespace(interfaceMethodMatch.Value))
            throw Unsupported("The interface must contain exactly the implemented int method signature.");

        // Remove all accepted declarations from a shallow copy; any leftover statement falls outside the subset.
        foreach (var member in fieldMatches.Append(methodMatch).Append(constructorMatch).OrderByDescending(match => match.Index))
            classBody = classBody.Remove(member.Index, member.Length);
        // Removing from the highest index down keeps each earlier match's offsets valid; only
        // whitespace may remain.
        if (!string.IsNullOrWhiteSpace(classBody)) throw Unsupported("The class body contains declarations outside the supported field, constructor, and method.");

        var constructorAssignment = ConstructorAssignmentPattern.Match(constructorMatch.Groups["body"].Value);
        // The constructor body must be exactly this.<field> = <its own parameter>;, such as
        // this.side = size;.
        if (!constructorAssignment.Success || RemoveWhitespace(constructorMatch.Groups["body"].Value) != RemoveWhitespace(constructorAssignment.Value)
            || constructorAssignment.Groups["parameter"].Value != constructorMatch.Groups["parameter"].Value)
            throw Unsupported("The constructor must assign its int parameter to one class field.");
        var fieldName = constructorAssignment.Groups["field"].Value;
        if (fieldMatches[0].Groups["name"].Value != fieldName) throw Unsupported("The constructor target must be the class's declared int field.");

        var returnedExpression = ReturnedExpressionPattern.Match(methodMatch.Groups["body"].Value);
        // The returned field and parameter must be this class's field and the method's own
        // parameter, as in return this.side * factor;.
        if (!returnedExpression.Success || RemoveWhitespace(methodMatch.Groups["body"].Value) != RemoveWhitespace(returnedExpression.Value)
            || returnedExpression.Groups["field"].Value != fieldName || returnedExpression.Groups["parameter"].Value != methodMatch.Groups["parameter"].Value)
            throw Unsupported("The method body must return this.<field> + <parameter> or this.<field> * <parameter>.");
        if (interfaceMethodMatch.Groups["name"].Value != methodMatch.Groups["name"].Value || interfaceMethodMatch.Groups["parameter"].Value != methodMatch.Groups["parameter"].Value)
            throw Unsupported("The class method must exactly implement the interface method signature.");
        if (main.Groups["class"].Value != className || main.Groups["method"].Value != methodMatch.Groups["name"].Value)
            throw Unsupported("The main routine must construct the class and call its implemented method.");

        // Keep accepted constants within C's initial matching int width to avoid implementation-defined conversion behavior.
        if (!int.TryParse(main.Groups["value"].Value, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out _)
            || !int.TryParse(main.Groups["argument"].Value, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out _))
            throw Unsupported("Constructor and method arguments must fit a signed 32-bit integer.");

        // The class span runs from its header through its closing brace inclusive, hence the + 1.
        var removals = new[] { (interfaceMatch.Index, interfaceMatch.Length), (classHeader.Index, classBodyEnd - classHeader.Index + 1), (main.Index, main.Length) }
            .OrderByDescending(part => part.Index);
        var unsupported = source;
        foreach (var (index, length) in removals) unsupported = unsupported.Remove(index, length);
        if (!string.IsNullOrWhiteSpace(unsupported)) throw Unsupported("Source contains declarations outside the supported interface, class, and main routine.");

        // The C body reaches the field through self; the example becomes return self->side *
        // factor;.
        var declaredMethod = new CObjectMethod(
            "int", methodMatch.Groups["name"].Value,
            [new CObjectParameter("int", methodMatch.Groups["parameter"].Value)],
            $"return self->{fieldName} {returnedExpression.Groups["operator"].Value} {methodMatch.Groups["parameter"].Value};");
        // The interface reuses the signature with an empty body, so FindImplementation matches it
        // to the class method.
        var interfaceDeclaration = new CObjectInterface(interfaceName, [declaredMethod with { Body = string.Empty }]);
        var classDeclaration = new CObjectClass(
            className,
            [new CObjectField("int", fieldName)],
            [declaredMethod],
            [interfaceName]);
        var support = CObjectModelEmitter.Emit([interfaceDeclaration], [classDeclaration]);
        // The d_ prefix keeps the D variable apart from the C names in main, such as object and result.
        var variable = "d_" + main.Groups["variable"].Value;
        // For the example this declares Square d_square = { .side = 3 }, calls
        // object.vtable->scaled(object.instance, 2) and prints 6. The exit code is 1 when flushing
        // stdout fails or the stream reports an error.
        return support + "\n#include <stdio.h>\n\nint main(void)\n{\n" +
            $"    {className} {variable} = {{ .{fieldName} = {main.Groups["value"].Value} }};\n" +
            $"    {interfaceName} object = {className}_as_{interfaceName}(&{variable});\n" +
            $"    int result = object.vtable->{declaredMethod.Name}(object.instance, {main.Groups["argument"].Value});\n" +
            "    printf(\"%d\\n\", result);\n    return fflush(stdout) != 0 || ferror(stdout) ? 1 : 0;\n}\n";
    }

    private static string RemoveWhitespace(string value) => new(value.Where(character => !char.IsWhiteSpace(character)).ToArray());

    /// <summary>
    /// Returns the index where nesting falls back to zero; braces inside strings or comments count
    /// too, and running off the end throws.
    /// </summary>
    private static int FindClosingBrace(string source, int openingBrace)
    {
        var depth = 0;
        for (var index = openingBrace; index < source.Length; index++)
        {
            if (source[index] == '{') depth++;
            else if (source[index] == '}' && --depth == 0) return index;
        }
        throw Unsupported("Unterminated class declaration.");
    }

    private static LanguageSyntaxException Unsupported(string message) =>
        new(new LanguageDiagnostic("Unsupported D object-model subset: " + message, 1, 1));
}
