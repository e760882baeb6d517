/*
 * Defines what each language core offers the editor: identity, file extensions, completion words,
 * highlighting rules, a Markdown manual, and translation of source text to C. A core refuses a
 * source by throwing LanguageSyntaxException, which takes its message from the diagnostic and
 * carries the diagnostic's line and column.
 */
namespace LanguageCore;

/// <summary>The contract between the editor and one language core.</summary>
public interface ILanguageCore
{
    string Id { get; }
    string Name { get; }
    IReadOnlyList<string> SourceExtensions { get; }
    IReadOnlyList<string> CompletionWords { get; }
    IReadOnlyList<SyntaxHighlightingRule> HighlightingRules { get; }
    string GenerateC(string source);
    string GetManualMarkdown();
}

public enum SyntaxTokenCategory
{
    Keyword,
    Number,
    String,
    Comment,
}

public sealed record SyntaxHighlightingRule(string Pattern, SyntaxTokenCategory Category);

public sealed record LanguageDiagnostic(string Message, int Line, int Column);

public sealed class LanguageSyntaxException(LanguageDiagnostic diagnostic) : Exception(diagnostic.Message)
{
    public LanguageDiagnostic Diagnostic { get; } = diagnostic;
}
