/*
 * Exercises every catalog core end to end. Each source is translated with GenerateC, compiled and
 * run through CProgram, and the output and exit code are compared as one pair. Examples come
 * straight from each core's Markdown manual, so the documentation is run as code. Further cases
 * cover escape decoding, reading input, the column reported for refused sources, and highlighting.
 */
using System.Text.RegularExpressions;
using LanguageCore;

namespace ExtendedLanguageCores.Tests;

public class PolyglotLanguageCatalogTests
{
    public static TheoryData<string> Ids => new(PolyglotLanguageCatalog.Cores.Select(core => core.Id));

    private static ILanguageCore Core(string id) => PolyglotLanguageCatalog.Cores.Single(core => core.Id == id);

    /// <summary>
    /// Singleline lets .*? span lines, and laziness stops each match at the next closing fence;
    /// index 0 is the hello-world example that the catalog's Core places first.
    /// </summary>
    private static string[] ManualExamples(string id) =>
        Regex.Matches(Core(id).GetManualMarkdown(), "```[^\n]*\n(.*?)\n```", RegexOptions.Singleline).Select(match => match.Groups[1].Value).ToArray();

    [Theory]
    [MemberData(nameof(Ids))]
    public void ManualExamplePrintsHelloWorld(string id) =>
        Assert.Equal(("Hello, world!\n", 0), CProgram.Run(Core(id).GenerateC(ManualExamples(id)[0])));

    [Theory]
    [InlineData("square")]
    [InlineData("result")]
    public void DClassSubsetExampleDispatchesThroughTheInterface(string variable) =>
        Assert.Equal(("6\n", 0), CProgram.Run(Core("d").GenerateC(ManualExamples("d")[1].Replace("square", variable, StringComparison.Ordinal))));

    [Fact]
    public void PrintStatementsGiveOneLineEachWithDecodedEscapes() =>
        Assert.Equal(("a\"b\nc\\d\te\n", 0), CProgram.Run(Core("ruby").GenerateC("puts \"a\\\"b\"\nputs \"c\\\\d\\te\"\n")));

    [Fact]
    public void BrainfuckReadsInputAndStoresZeroAtItsEnd() =>
        Assert.Equal(("echo", 0), CProgram.Run(Core("brainfuck").GenerateC("read , [ print . read , ]"), "echo"));

    [Fact]
    public void BefungeReadsNumbersAndComputes() =>
        Assert.Equal(("49 ", 0), CProgram.Run(Core("befunge").GenerateC("&:*.@"), "7"));

    [Theory]
    [InlineData("ruby", "x = 1", 1)]
    [InlineData("ruby", "puts \"a\"\nexit", 1)]
    [InlineData("brainfuck", "+]", 2)]
    [InlineData("brainfuck", "[][", 3)]
    [InlineData("befunge", "55+.", 1)]
    [InlineData("befunge", "@                                                                                 ", 1)]
    [InlineData("d", "interface Scalable { int scaled(int factor); }\nclass Square : Scalable { int side; this(int size) { this.side = size; } int grown(int factor) { return this.side + factor; } }\nvoid main() { auto square = new Square(3); writeln(square.grown(2)); }", 1)]
    public void SourcesOutsideTheDialectAreRefused(string id, string source, int column) =>
        Assert.Equal(column, Assert.Throws<LanguageSyntaxException>(() => Core(id).GenerateC(source)).Diagnostic.Column);

    [Theory]
    [InlineData("befunge")]
    [InlineData("brainfuck")]
    public void InstructionCharactersAreNotHighlightedAsComments(string id)
    {
        SyntaxHighlightingRule comment = Core(id).HighlightingRules.Single(rule => rule.Category == SyntaxTokenCategory.Comment);
        Assert.DoesNotMatch(new Regex(comment.Pattern, RegexOptions.Multiline), "#,_@ // /* */");
    }
}
