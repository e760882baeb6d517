/*
 * Translates one source file to C on standard output. It uses the first catalog core whose
 * extensions include the file's extension, compared without regard to case. The exit status is 2
 * for wrong usage, and 1 for an unknown extension or for a syntax error, which is printed as
 * path(line,column): message.
 */
using ExtendedLanguageCores;
using LanguageCore;

if (args.Length != 1)
{
    Console.Error.WriteLine("usage: Translate <source file>");
    return 2;
}

string path = args[0];
string extension = Path.GetExtension(path);
ILanguageCore? core = PolyglotLanguageCatalog.Cores.FirstOrDefault(candidate => candidate.SourceExtensions.Contains(extension, StringComparer.OrdinalIgnoreCase));
if (core is null)
{
    Console.Error.WriteLine(path + ": no language core reads '" + extension + "' files.");
    return 1;
}

try
{
    Console.Out.Write(core.GenerateC(File.ReadAllText(path)));
    return 0;
}
catch (LanguageSyntaxException exception)
{
    Console.Error.WriteLine($"{path}({exception.Diagnostic.Line},{exception.Diagnostic.Column}): {exception.Message}");
    return 1;
}
