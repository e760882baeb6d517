/*
 * Turns source text written in one of several small language dialects into a C program, with each
 * PolyglotLanguageDefinition configuring one PolyglotLanguageCore. GenerateC picks a path in a
 * fixed order. Brainfuck input goes to a command translator, and Befunge input is embedded in a
 * generated C interpreter. D sources with class and interface but no print match go to
 * DObjectModelTranslator. Every other source is reduced to its print-pattern matches, each emitted
 * as a puts call. The text left after removing those matches must fit the wrapper shape allowed
 * for the definition's Id. Editor support comes from the same definition: highlighting rules are
 * built from its keywords, and the manual is appended to for D.
 */
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using LanguageCore;

namespace ExtendedLanguageCores;

/// <summary>
/// PrintGroup is the capture group of PrintPattern that holds the literal text. The Brainfuck and
/// Befunge flags choose dedicated translators and are tested before the print pattern is used.
/// </summary>
public sealed record PolyglotLanguageDefinition(
    string Id,
    string Name,
    IReadOnlyList<string> Extensions,
    IReadOnlyList<string> Keywords,
    string Manual,
    Regex PrintPattern,
    int PrintGroup = 1,
    bool Brainfuck = false,
    bool Befunge = false);

public sealed class PolyglotLanguageCore(PolyglotLanguageDefinition definition) : ILanguageCore
{
    public string Id => definition.Id;
    public string Name => definition.Name;
    public IReadOnlyList<string> SourceExtensions => definition.Extensions;
    public IReadOnlyList<string> CompletionWords => definition.Keywords;
    /// <summary>
    /// Each keyword is regex-escaped, and all of them are joined into one word-bounded alternation.
    /// For the ids befunge and brainfuck the comment rule is "(?!)", which never matches, so '#'
    /// and '/' are not shown as comments there; in Befunge both are instructions. This test keys on
    /// Id, not on the flags.
    /// </summary>
    public IReadOnlyList<SyntaxHighlightingRule> HighlightingRules => [new("\\b(" + string.Join('|', definition.Keywords.Select(Regex.Escape)) + ")\\b", SyntaxTokenCategory.Keyword), new("\\b\\d+(?:\\.\\d+)?\\b", SyntaxTokenCategory.Number), new("\"(?:\\\\.|[^\"\\\\])*\"|'(?:\\\\.|[^'\\\\])*'", SyntaxTokenCategory.String), new(definition.Id is "befunge" or "brainfuck" ? "(?!)" : "//.*$|/\\*[\\s\\S]*?\\*/|#.*$", SyntaxTokenCategory.Comment)];

    /// <summary>
    /// When both flags are set, Brainfuck wins because it is checked first.
    /// </summary>
    public string GenerateC(string source)
    {
        ArgumentNullException.ThrowIfNull(source);
        if (definition.Brainfuck)
        {
            return GenerateBrainfuck(source);
        }

        if (definition.Befunge)
        {
            return GenerateBefunge(source);
        }

        // Sources that mention both "interface" and "class" and print no string literal go to the
        // object-model translator. All other D text must fit the single-print wrapper below.
        if (definition.Id == "d" && source.Contains("interface", StringComparison.Ordinal) && source.Contains("class", StringComparison.Ordinal)
            && !definition.PrintPattern.IsMatch(source))
        {
            return DObjectModelTranslator.Translate(source);
        }

        // The matches are collected once from the original source and later emitted in source
        // order, one puts line each.
        MatchCollection matches = definition.PrintPattern.Matches(source);
        if (matches.Count == 0)
        {
            throw new LanguageSyntaxException(new("This bounded " + definition.Name + " dialect currently supports console output of string literals; no supported output statement was found.", 1, 1));
        }

        // The remainder is the source with every print match deleted. For D, if the pattern
        // consumes just writeln("hi") from import std.stdio; void main() { writeln("hi"); }, the
        // remainder compacts to importstd.stdio;voidmain(){;}, which the D wrapper rule accepts.
        string remainder = definition.PrintPattern.Replace(source, string.Empty);
        if (!IsSupportedWrapperSyntax(definition.Id, remainder))
        {
            throw new LanguageSyntaxException(new("The " + definition.Name + " source contains syntax outside its documented bounded dialect.", 1, 1));
        }

        var builder = new StringBuilder("#include <stdio.h>\n\nint main(void)\n{\n");
        foreach (Match match in matches)
        {
            // The literal is first decoded and then re-escaped for C. For example, the captured
            // text a\"b decodes to a"b and is written back as a\"b. puts adds a newline, so each
            // match prints as its own line.
            string decoded = DecodeLiteral(match.Groups[definition.PrintGroup].Value);
            builder.Append("    puts(\"").Append(EscapeCString(decoded)).AppendLine("\");");
        }

        builder.AppendLine("    return 0;");
        builder.AppendLine("}");
        return builder.ToString();
    }

    /// <summary>
    /// Only the D manual gains the class and interface section; every other id returns Manual
    /// unchanged.
    /// </summary>
    public string GetManualMarkdown() => definition.Id != "d" ? definition.Manual : definition.Manual +
        "## Class and interface subset\n\n" +
        "D `class` and `interface` declarations can use the bounded example below. It lowers class storage to a C struct, methods to C functions, and interface calls through a generated vtable. This subset supports one integer field, a one-argument integer method, one integer constructor, and one interface dispatch in `main`.\n\n" +
        "```d\n" +
        "interface Scalable {\r\n" +
        "    int scaled(int factor);\r\n" +
        "}\r\n" +
        "class Square : Scalable {\r\n" +
        "    int side;\r\n" +
        "    this(int size) { this.side = size; }\r\n" +
        "    int scaled(int factor) { return this.side * factor; }\r\n" +
        "}\r\n" +
        "void main() {\r\n" +
        "    auto square = new Square(3);\r\n" +
        "    writeln(square.scaled(2));\r\n" +
        "}\n" +
        "```\n";

    /// <summary>
    /// Returns whether the leftover text is an accepted program skeleton for the given id. Any id
    /// not listed falls to false, so such a definition can never pass the print-wrapper path. Genie
    /// accepts either nothing or a bare init.
    /// </summary>
    private static bool IsSupportedWrapperSyntax(string id, string remainder)
    {
        // All whitespace is removed before matching, so layout is free but tokens run together:
        // void main() becomes voidmain(), which is why the patterns below contain no spaces.
        string compact = Regex.Replace(remainder, "\\s+", string.Empty, RegexOptions.CultureInvariant);
        return id switch
        {
            // Classic languages whose lowered program is a strict hello-world wrapper.
            "scheme" or "elixir" or "smalltalk" or "ocaml" or "nim" or "apl" or
            "crystal" or "ruby" or "j" or "k" => compact.Length == 0,
            // Shape-specific wrappers avoid treating mismatched lifecycle blocks as valid.
            "oberon" => Regex.IsMatch(compact, "^MODULE[A-Za-z_][A-Za-z0-9_]*;IMPORT[A-Za-z_][A-Za-z0-9_]*;BEGIN;?(?:Out\\.Ln)?END[A-Za-z_][A-Za-z0-9_]*\\.$", RegexOptions.CultureInvariant),
            "modula-3" => Regex.IsMatch(compact, "^MODULE[A-Za-z_][A-Za-z0-9_]*;IMPORTWr,Stdio;BEGINEND[A-Za-z_][A-Za-z0-9_]*\\.$", RegexOptions.CultureInvariant),
            "simula" => compact is "begin;OutImageend" or "beginOutImageend",
            "ada" => Regex.IsMatch(compact, "^withAda\\.Text_IO;useAda\\.Text_IO;procedure[A-Za-z_][A-Za-z0-9_]*isbegin;end[A-Za-z_][A-Za-z0-9_]*;$", RegexOptions.CultureInvariant),
            "eiffel" => Regex.IsMatch(compact, "^class[A-Za-z_][A-Za-z0-9_]*createmakefeaturemakedoio\\.endend$", RegexOptions.CultureInvariant),
            "haskell" => compact == "main=",
            "erlang" => Regex.IsMatch(compact, "^-module\\([A-Za-z_][A-Za-z0-9_]*\\)\\.-export\\(\\[main/0\\]\\)\\.main\\(\\)->\\)\\.$", RegexOptions.CultureInvariant),
            "d" => Regex.IsMatch(compact, "^importstd\\.stdio;voidmain\\(\\)\\{;\\}$", RegexOptions.CultureInvariant),
            "prolog" => Regex.IsMatch(compact, "^main:-\\.$", RegexOptions.CultureInvariant),
            "genie" => compact is "init" or "",
            _ => false,
        };
    }

    private string GenerateBrainfuck(string source)
    {
        // Only the eight command characters survive; every other character is treated as
        // commentary and dropped.
        string program = new(source.Where(character => "><+-.,[]".Contains(character)).ToArray());
        if (program.Length == 0)
        {
            throw new LanguageSyntaxException(new("Brainfuck source must contain at least one instruction.", 1, 1));
        }

        // The stack holds the index of each unclosed '['. Reported columns are positions in the
        // filtered program, not in the original source.
        var matching = new Stack<int>();
        for (int i = 0; i < program.Length; i++)
        {
            if (program[i] == '[')
            {
                matching.Push(i);
            }
            else if (program[i] == ']')
            {
                if (matching.Count == 0)
                {
                    throw new LanguageSyntaxException(new("Unmatched ']' loop terminator.", 1, i + 1));
                }

                matching.Pop();
            }
        }

        if (matching.Count != 0)
        {
            throw new LanguageSyntaxException(new("Unmatched '[' loop opener.", 1, matching.Peek() + 1));
        }

        // The tape has 30000 unsigned char cells starting at zero. + and - therefore wrap modulo
        // 256, so 255 plus one gives 0.
        var builder = new StringBuilder("#include <stddef.h>\n#include <stdio.h>\n\nint main(void)\n{\n    unsigned char tape[30000] = {0};\n    size_t pointer = 0;\n    unsigned long long steps = 0;\n");
        for (int i = 0; i < program.Length; i++)
        {
            // A step check is emitted before every instruction, so each executed instruction,
            // including repeated loop bodies, counts. Passing 10,000,000 steps exits with status
            // 1.
            builder.AppendLine("    if (++steps > 10000000ULL) return 1;");
            switch (program[i])
            {
                // Moving right off cell 29999 or left of cell 0 ends the program with status 1
                // rather than touching memory outside the tape.
                case '>': builder.AppendLine("    if (++pointer == sizeof tape) return 1;"); break;
                case '<': builder.AppendLine("    if (pointer == 0) return 1; --pointer;"); break;
                case '+': builder.AppendLine("    ++tape[pointer];"); break;
                case '-': builder.AppendLine("    --tape[pointer];"); break;
                case '.': builder.AppendLine("    putchar(tape[pointer]);"); break;
                // End of input stores 0 in the current cell.
                case ',': builder.AppendLine("    { int input = getchar(); tape[pointer] = input == EOF ? 0 : (unsigned char)input; }"); break;
                // Each '[' opens a C while block and each ']' closes one. The bracket check above
                // guarantees that the emitted braces balance.
                case '[': builder.Append("    while (tape[pointer] != 0) { /* loop ").Append(i).AppendLine(" */"); break;
                case ']': builder.AppendLine("    }"); break;
            }
        }

        // The exit status is 1 if flushing or writing stdout failed, and 0 otherwise.
        builder.AppendLine("    return fflush(stdout) != 0 || ferror(stdout) ? 1 : 0;");
        builder.AppendLine("}");
        return builder.ToString();
    }

    private string GenerateBefunge(string source)
    {
        // Befunge-93 uses a cyclic 80x25 playfield: no program text is discarded. Validate
        // that physical playfield rather than trying to interpret this control-flow language
        // as an independent statement stream.
        string[] lines = source.Replace("\r", string.Empty, StringComparison.Ordinal).Split('\n');
        // Carriage returns were stripped first, so CRLF files are measured by visible columns.
        // Tabs and other control characters fall outside 32..126 and are rejected. A final line
        // break ends the last row rather than starting a 26th.
        if (lines.Length > (lines[^1].Length == 0 ? 26 : 25) || lines.Any(line => line.Length > 80 || line.Any(character => character < 32 || character > 126)))
        {
            // A file of 25 rows ending in a newline splits into 26 entries whose last entry is
            // empty, which is admitted. A 26th non-empty row is rejected.
            throw new LanguageSyntaxException(new("The Befunge-93 playfield is limited to 80 printable ASCII columns by 25 rows.", 1, 1));
        }

        // This only checks that '@' appears somewhere in the text, not that execution reaches it.
        if (!source.Contains('@'))
        {
            throw new LanguageSyntaxException(new("Befunge source must contain an '@' program terminator.", 1, 1));
        }

        // Cells not written below stay 0. The interpreter's default case treats 0 as a no-op, just
        // like a space.
        var builder = new StringBuilder("#include <stdio.h>\n\nint main(void)\n{\n    char grid[25][80] = {{0}};\n");
        for (int row = 0; row < lines.Length; row++)
        {
            for (int column = 0; column < lines[row].Length; column++)
            {
                // Each cell gets its own assignment, and EscapeCCharacter escapes backslash and
                // single quote for the C char literal.
                builder.Append("    grid[").Append(row).Append("][").Append(column).Append("] = '")
                    .Append(EscapeCCharacter(lines[row][column])).AppendLine("';");
            }
        }

        // stack[0] is never used: pushes pre-increment sp, so sp equals the item count and is
        // capped at 4095. Each underflow or overflow exits with 1. Division or modulo by zero
        // yields 0. '?' uses steps & 3 and is therefore deterministic. The C# text "\\\\" becomes
        // '\\' in C, the swap instruction. '#' advances one extra cell before the normal move.
        // Adding 80 or 25 before % keeps coordinates non-negative when dx or dy is -1. '@' returns
        // the flush status, and running out of steps returns 1.
        builder.Append("    int stack[4096] = {0}, sp = 0, x = 0, y = 0, dx = 1, dy = 0, string_mode = 0, steps = 0;\n")
            .AppendLine("    while (++steps <= 10000000) {")
            .AppendLine("        char instruction = grid[y][x];")
            .AppendLine("        if (string_mode) { if (instruction == '\"') string_mode = 0; else { if (sp >= 4095) return 1; stack[++sp] = (unsigned char)instruction; } }")
            .AppendLine("        else if (instruction >= '0' && instruction <= '9') { if (sp >= 4095) return 1; stack[++sp] = instruction - '0'; }")
            .AppendLine("        else { switch (instruction) {")
            .AppendLine("            case ' ': break; case '+': if (sp < 2) return 1; stack[sp-1] += stack[sp]; --sp; break; case '-': if (sp < 2) return 1; stack[sp-1] -= stack[sp]; --sp; break;")
            .AppendLine("            case '*': if (sp < 2) return 1; stack[sp-1] *= stack[sp]; --sp; break; case '/': { if (sp < 2) return 1; int b=stack[sp--]; if (b) stack[sp] /= b; else stack[sp]=0; break; }")
            .AppendLine("            case '%': { if (sp < 2) return 1; int b=stack[sp--]; if (b) stack[sp] %= b; else stack[sp]=0; break; } case '!': if (sp < 1) return 1; stack[sp] = stack[sp] == 0; break;")
            .AppendLine("            case '`': { if (sp < 2) return 1; int b=stack[sp--]; stack[sp] = stack[sp] > b; break; } case '>': dx=1; dy=0; break; case '<': dx=-1; dy=0; break;")
            .AppendLine("            case '^': dx=0; dy=-1; break; case 'v': dx=0; dy=1; break; case '_': if (sp < 1) return 1; dx=stack[sp--] ? -1 : 1; dy=0; break;")
            .AppendLine("            case '|': if (sp < 1) return 1; dy=stack[sp--] ? -1 : 1; dx=0; break; case '?': switch (steps & 3) { case 0: dx=1; dy=0; break; case 1: dx=-1; dy=0; break; case 2: dx=0; dy=1; break; default: dx=0; dy=-1; break; } break;")
            .AppendLine("            case ':': if (sp < 1 || sp >= 4095) return 1; stack[sp+1]=stack[sp]; ++sp; break;")
            .AppendLine("            case '\\\\': if (sp < 2) return 1; { int t=stack[sp]; stack[sp]=stack[sp-1]; stack[sp-1]=t; } break; case '$': if (sp < 1) return 1; --sp; break;")
            .AppendLine("            case '.': if (sp < 1) return 1; printf(\"%d \", stack[sp--]); break; case ',': if (sp < 1) return 1; putchar((unsigned char)stack[sp--]); break; case '\"': string_mode=1; break;")
            .AppendLine("            case '&': { if (sp >= 4095) return 1; int n=0; if (scanf(\"%d\", &n)!=1) n=0; stack[++sp]=n; break; } case '~': if (sp >= 4095) return 1; stack[++sp]=getchar(); break;")
            .AppendLine("            case '#': x=(x+dx+80)%80; y=(y+dy+25)%25; break; case '@': return fflush(stdout) != 0 || ferror(stdout) ? 1 : 0; default: break;")
            .AppendLine("        } }")
            .AppendLine("        x=(x+dx+80)%80; y=(y+dy+25)%25;")
            .AppendLine("    }")
            .AppendLine("    return 1;")
            .AppendLine("}");
        return builder.ToString();
    }

    /// <summary>
    /// A backslash followed by n, r or t becomes the matching control character, and any other
    /// escaped character is kept as itself, so \q becomes q and \\ becomes \. A backslash in the
    /// last position is copied unchanged.
    /// </summary>
    private static string DecodeLiteral(string literal)
    {
        var builder = new StringBuilder(literal.Length);
        for (int i = 0; i < literal.Length; i++)
        {
            char character = literal[i];
            if (character == '\\' && i + 1 < literal.Length)
            {
                char escaped = literal[++i];
                builder.Append(escaped switch { 'n' => '\n', 'r' => '\r', 't' => '\t', _ => escaped });
            }
            else
            {
                builder.Append(character);
            }
        }

        return builder.ToString();
    }

    /// <summary>
    /// Backslashes must be doubled first. If quotes were escaped first, the backslash added for "
    /// would itself be doubled, turning " into \\" and breaking the C literal.
    /// </summary>
    private static string EscapeCString(string value) =>
        value.Replace("\\", "\\\\", StringComparison.Ordinal)
            .Replace("\"", "\\\"", StringComparison.Ordinal)
            .Replace("\n", "\\n", StringComparison.Ordinal)
            .Replace("\r", "\\r", StringComparison.Ordinal)
            .Replace("\t", "\\t", StringComparison.Ordinal);

    /// <summary>
    /// Newline, carriage return and tab map to a space. GenerateBefunge already rejects these
    /// characters, so they cannot reach here from that path.
    /// </summary>
    private static string EscapeCCharacter(char value) => value switch
    {
        '\\' => "\\\\",
        '\'' => "\\'",
        '\n' or '\r' or '\t' => " ",
        _ => value.ToString(),
    };
}
