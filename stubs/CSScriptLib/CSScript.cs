// Stand-in for CS-Script (CSScriptLib), which no registry here serves. Only what the program
// calls is here: CSScript.Evaluator.Eval(code). It compiles the C# script text for real with
// Microsoft.CodeAnalysis.CSharp, loads it, runs it and returns the script's result (LOTScript
// ends its text with "return new Script();", so the result is that instance).
using System.Reflection;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;

namespace CSScriptLib
{
    public static class CSScript
    {
        public static ScriptEvaluator Evaluator { get; } = new ScriptEvaluator();
    }

    public class ScriptEvaluator
    {
        private static int _submissionCount;

        /// <summary>
        /// Compiles the script text against the platform assemblies and every assembly loaded in
        /// the process that has a file, runs it, and returns the value it returns. Compile errors
        /// throw with the compiler's messages.
        /// </summary>
        public object Eval(string code)
        {
            var tree = CSharpSyntaxTree.ParseText(code, CSharpParseOptions.Default.WithKind(SourceCodeKind.Script));
            var compilation = CSharpCompilation.CreateScriptCompilation(
                $"CSScript{Interlocked.Increment(ref _submissionCount)}",
                tree,
                GetReferences(),
                new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary),
                returnType: typeof(object));

            using var stream = new MemoryStream();
            var result = compilation.Emit(stream);
            if (!result.Success)
            {
                var errors = result.Diagnostics.Where(d => d.Severity == DiagnosticSeverity.Error).Select(d => d.ToString());
                throw new InvalidOperationException("Script compilation failed:" + Environment.NewLine + string.Join(Environment.NewLine, errors));
            }

            var assembly = Assembly.Load(stream.ToArray());
            var entryPoint = compilation.GetEntryPoint(CancellationToken.None)!;
            var factory = assembly.GetType(entryPoint.ContainingType.MetadataName, throwOnError: true)!
                .GetMethod(entryPoint.MetadataName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)!;

            // Slot 0 holds the host object (none here), slot 1 this submission.
            var task = (Task<object>)factory.Invoke(null, new object[] { new object[2] })!;
            return task.GetAwaiter().GetResult();
        }

        private static List<MetadataReference> GetReferences()
        {
            var paths = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var path in ((string?)AppContext.GetData("TRUSTED_PLATFORM_ASSEMBLIES") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
                paths[Path.GetFileNameWithoutExtension(path)] = path;
            foreach (var loaded in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (loaded.IsDynamic || string.IsNullOrEmpty(loaded.Location))
                    continue;
                paths[loaded.GetName().Name!] = loaded.Location;
            }
            return paths.Values.Select(p => (MetadataReference)MetadataReference.CreateFromFile(p)).ToList();
        }
    }
}
