/*
 * Compiles a C source string as C99 with -Wall using the machine's cc in a fresh temporary
 * directory, then runs the binary with the given standard input. It returns the program's standard
 * output followed by its standard error, together with the exit code. If the compile fails, it
 * throws with cc's messages and the source. The directory is deleted in every case.
 */
using System.Diagnostics;

namespace ExtendedLanguageCores.Tests;

/// <summary>Compiles C text with the machine's cc and runs the result.</summary>
internal static class CProgram
{
    public static (string Output, int ExitCode) Run(string source, string input = "")
    {
        string directory = Directory.CreateTempSubdirectory("cores-").FullName;
        try
        {
            string file = Path.Combine(directory, "program.c");
            string program = Path.Combine(directory, "program");
            File.WriteAllText(file, source);
            var (compilerOutput, compilerExit) = Start("cc", ["-std=c99", "-Wall", "-o", program, file], string.Empty);
            if (compilerExit != 0)
            {
                throw new InvalidOperationException("cc failed:\n" + compilerOutput + "\n" + source);
            }

            return Start(program, [], input);
        }
        finally
        {
            Directory.Delete(directory, true);
        }
    }

    private static (string Output, int ExitCode) Start(string command, IEnumerable<string> arguments, string input)
    {
        var info = new ProcessStartInfo(command) { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (string argument in arguments)
        {
            info.ArgumentList.Add(argument);
        }

        using Process process = Process.Start(info)!;
        // Closing standard input right after writing it gives the child end of input, which the
        // Brainfuck and Befunge input tests rely on.
        process.StandardInput.Write(input);
        process.StandardInput.Close();
        // Standard error is drained asynchronously while standard output is read, so a child that
        // fills the error pipe cannot stall while output is still being read.
        Task<string> error = process.StandardError.ReadToEndAsync();
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        // Error text is appended after all output, so the order in which the two streams were
        // written is not kept.
        return (output + error.Result, process.ExitCode);
    }
}
