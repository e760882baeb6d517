/*
 * Builds the fixed list of language cores the editor loads, one per bounded dialect. Each core is
 * built from an id, a display name, one extension, completion keywords, a sentence saying what the
 * dialect accepts, a hello-world example and a regular expression for its print statement. Core
 * writes these into a Markdown manual and wraps the manual with the compiled pattern into a
 * PolyglotLanguageCore. Quoted supplies the string-literal part of every print pattern except
 * those of Brainfuck and Befunge, and its group is the only capturing group in each pattern. Those
 * two cores set their own flags and use "(?!)", an empty negative lookahead that can never match.
 */
using System.Text.RegularExpressions;
using LanguageCore;

namespace ExtendedLanguageCores;

/// <summary>Every bounded dialect, one core each, in the form the editor loads them.</summary>
public static class PolyglotLanguageCatalog
{
    /// <summary>
    /// No extension appears in two entries, so the Translate example's first-match lookup by
    /// extension always picks a single core, and the tests run the first manual example of every
    /// entry through cc, expecting "Hello, world!\n". Scheme's pattern shows how these work: on
    /// (display "Hello, world!") followed by a newline and (newline), \(\s*display\s+ consumes
    /// "(display ", Quoted captures Hello, world!, and \s*\)\s*\(\s*newline\s*\) consumes the rest.
    /// Optional tails such as Smalltalk's \.? and OCaml's ;{0,2} accept a statement with or without
    /// its terminator, up to ";;" for OCaml.
    /// </summary>
    public static IReadOnlyList<ILanguageCore> Cores { get; } =
    [
        Core("scheme", "Scheme", ".scm", ["display", "newline"],
            "prints each `(display \"...\")` that is followed by `(newline)` as one line.",
            "(display \"Hello, world!\")\n(newline)",
            "\\(\\s*display\\s+" + Quoted('"') + "\\s*\\)\\s*\\(\\s*newline\\s*\\)"),
        Core("elixir", "Elixir", ".exs", ["IO", "puts"],
            "prints each `IO.puts(\"...\")` as one line.",
            "IO.puts(\"Hello, world!\")",
            "IO\\.puts\\s*\\(\\s*" + Quoted('"') + "\\s*\\)"),
        Core("smalltalk", "Smalltalk", ".st", ["Transcript", "showCr"],
            "prints each `Transcript showCr: '...'.` as one line.",
            "Transcript showCr: 'Hello, world!'.",
            "Transcript\\s+showCr:\\s*" + Quoted('\'') + "\\s*\\.?"),
        Core("ocaml", "OCaml", ".ml", ["print_endline"],
            "prints each `print_endline \"...\"` as one line.",
            "print_endline \"Hello, world!\";;",
            "print_endline\\s+" + Quoted('"') + "\\s*;{0,2}"),
        Core("nim", "Nim", ".nim", ["echo"],
            "prints each `echo \"...\"` as one line.",
            "echo \"Hello, world!\"",
            "echo\\s+" + Quoted('"')),
        Core("apl", "APL", ".apl", ["⎕"],
            "prints each `⎕←'...'` as one line.",
            "⎕←'Hello, world!'",
            "⎕\\s*←\\s*" + Quoted('\'')),
        Core("crystal", "Crystal", ".cr", ["puts"],
            "prints each `puts \"...\"` as one line.",
            "puts \"Hello, world!\"",
            "puts\\s+" + Quoted('"')),
        Core("ruby", "Ruby", ".rb", ["puts"],
            "prints each `puts \"...\"` as one line.",
            "puts \"Hello, world!\"",
            "puts\\s+" + Quoted('"')),
        Core("j", "J", ".ijs", ["echo"],
            "prints each `echo '...'` as one line.",
            "echo 'Hello, world!'",
            "echo\\s+" + Quoted('\'')),
        Core("k", "K", ".k", ["0:"],
            "prints each `` `0:\"...\" `` as one line.",
            "`0:\"Hello, world!\"",
            "`0:\\s*" + Quoted('"')),
        Core("oberon", "Oberon", ".ob", ["MODULE", "IMPORT", "BEGIN", "END", "Out"],
            "prints one `Out.String(\"...\")`, optionally followed by `Out.Ln`, in a module body.",
            "MODULE Hello;\nIMPORT Out;\nBEGIN\n    Out.String(\"Hello, world!\");\n    Out.Ln\nEND Hello.",
            "Out\\.String\\s*\\(\\s*" + Quoted('"') + "\\s*\\)"),
        Core("modula-3", "Modula-3", ".m3", ["MODULE", "IMPORT", "BEGIN", "END", "Wr", "Stdio"],
            "prints each `Wr.PutText(Stdio.stdout, \"...\\n\");` in the module body as one line.",
            "MODULE Main;\nIMPORT Wr, Stdio;\nBEGIN\n    Wr.PutText(Stdio.stdout, \"Hello, world!\\n\");\nEND Main.",
            "Wr\\.PutText\\s*\\(\\s*Stdio\\.stdout\\s*,\\s*" + Quoted('"', "\\n") + "\\s*\\)\\s*;"),
        Core("simula", "Simula", ".sim", ["begin", "end", "OutText", "OutImage"],
            "prints one `OutText(\"...\")` followed by `OutImage` in a `begin ... end` block.",
            "begin\n    OutText(\"Hello, world!\");\n    OutImage\nend",
            "OutText\\s*\\(\\s*" + Quoted('"') + "\\s*\\)"),
        Core("ada", "Ada", ".adb", ["with", "use", "procedure", "is", "begin", "end", "Put_Line"],
            "prints one `Put_Line (\"...\");` in a procedure that uses `Ada.Text_IO`.",
            "with Ada.Text_IO; use Ada.Text_IO;\n\nprocedure Hello is\nbegin\n    Put_Line (\"Hello, world!\");\nend Hello;",
            "Put_Line\\s*\\(\\s*" + Quoted('"') + "\\s*\\)"),
        Core("eiffel", "Eiffel", ".e", ["class", "create", "feature", "do", "end", "io", "put_string"],
            "prints one `io.put_string (\"...%N\")` in the creation procedure `make`.",
            "class HELLO\ncreate make\nfeature\n    make\n        do\n            io.put_string (\"Hello, world!%N\")\n        end\nend",
            "put_string\\s*\\(\\s*" + Quoted('"', "%N") + "\\s*\\)"),
        Core("haskell", "Haskell", ".hs", ["main", "putStrLn"],
            "prints one `main = putStrLn \"...\"`.",
            "main = putStrLn \"Hello, world!\"",
            "putStrLn\\s+" + Quoted('"')),
        Core("erlang", "Erlang", ".erl", ["module", "export", "main", "io", "format"],
            "prints one `io:format(\"...~n\").` in a module that exports `main/0`.",
            "-module(hello).\n-export([main/0]).\n\nmain() ->\n    io:format(\"Hello, world!~n\").",
            "io:format\\s*\\(\\s*" + Quoted('"', "~n")),
        Core("d", "D", ".d", ["import", "void", "main", "writeln", "interface", "class", "this", "new", "auto", "return", "int"],
            "prints one `writeln(\"...\");` in `main`; sources that declare an interface and a class follow the subset below.",
            "import std.stdio;\n\nvoid main()\n{\n    writeln(\"Hello, world!\");\n}",
            "writeln\\s*\\(\\s*" + Quoted('"') + "\\s*\\)"),
        Core("prolog", "Prolog", ".pl", ["main", "write", "nl"],
            "prints one `write('...'), nl` in the clause `main`.",
            "main :-\n    write('Hello, world!'),\n    nl.",
            "write\\s*\\(\\s*" + Quoted('\'') + "\\s*\\)\\s*,\\s*nl"),
        Core("genie", "Genie", ".gs", ["init", "print"],
            "prints each `print \"...\"` in the `init` block as one line.",
            "init\n    print \"Hello, world!\"",
            "print\\s+" + Quoted('"')),
        Core("befunge", "Befunge-93", ".b93", ["@", ">", "<", "^", "v", "_", "|"],
            "runs an 80 by 25 playfield that holds an `@`; popping an empty stack ends the program with status 1.",
            "0 55+\"!dlrow ,olleH\">:#,_@",
            "(?!)", befunge: true),
        Core("brainfuck", "Brainfuck", ".bf", ["[", "]", ">", "<", "+", "-", ".", ","],
            "runs the eight commands on a 30000-cell tape; every other character is a comment.",
            "++++++++++[>+++++++>++++++++++>+++++++++++>+++>+<<<<<-]\n>++.>+.+++++++..>+.>++++++++++++++.------------.\n<++++++++.--------.+++.<.--------.>>+.>.",
            "(?!)", brainfuck: true),
    ];

    /// <summary>
    /// The manual is a level-one heading with the name, then "This bounded &lt;name&gt; dialect "
    /// followed by accepts, then a fenced block tagged with the id that holds the example, then a
    /// blank line. For Nim this gives "# Nim", a sentence ending "prints each `echo \"...\"` as one
    /// line.", and a nim block holding echo "Hello, world!". The tests find examples by matching
    /// fences, so an example that contained a newline followed by three backticks would be cut
    /// short there. The regex is compiled here with CultureInvariant only, so every pattern is
    /// case-sensitive.
    /// </summary>
    private static PolyglotLanguageCore Core(
        string id, string name, string extension, string[] keywords, string accepts, string example, string printPattern, bool brainfuck = false, bool befunge = false) =>
        new(new(id, name, [extension], keywords,
            "# " + name + "\n\nThis bounded " + name + " dialect " + accepts + "\n\n```" + id + "\n" + example + "\n```\n\n",
            new Regex(printPattern, RegexOptions.CultureInvariant), 1, brainfuck, befunge));

    /// <summary>
    /// A literal between two quotes. Where the dialect's literal ends with its own line-break escape
    /// (\n, %N, ~n), that escape must close it and stays out of the capture: puts ends the line.
    /// </summary>
    private static string Quoted(char quote, string lineBreak = "") =>
        quote + "((?:\\\\.|[^" + quote + "\\\\])*?)" + Regex.Escape(lineBreak) + quote;
}
