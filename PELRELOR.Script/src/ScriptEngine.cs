/*
 * Compiles user code as a Roslyn script into an in-memory assembly, runs a named method on a new
 * instance of a named class through reflection, and reads members back from that instance.
 * BuildAsync collects the code's using directives as imports and references the loaded assemblies.
 * It emits the script and loads the bytes only when no failure diagnostics were recorded.
 * ExecuteUserMethod needs a BuildResult whose Assembly was loaded, and it returns the instance so
 * GetUserFieldValue can read state the method left behind. Failures in execution and member lookup
 * are rethrown wrapped in an Exception, with the original as inner exception.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Scripting;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.Emit;
using Microsoft.CodeAnalysis.Scripting;
using Microsoft.CodeAnalysis.Scripting.Hosting;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using PELRELOR.Script.Properties;

namespace PELRELOR.Script;

public class ErrorInfo
{
    private Diagnostic _diagnostic;
    /// <summary>
    /// A new GUID per instance, so two ErrorInfo objects for the same diagnostic get different
    /// codes.
    /// </summary>
    public string UniqueCode { get; } = Guid.NewGuid().ToString();

    public ErrorInfo(Diagnostic diagnostic)
    {
        _diagnostic = diagnostic;
    }

    public string ErrorMessage =>
        _diagnostic?.GetMessage(RoslynScriptDiagnosticsService.UiMessageCulture) ?? string.Empty;

    public string ErrorCode =>
        _diagnostic?.Id ?? string.Empty;

    /// <summary>
    /// These positions stay zero-based, unlike the one-based ScriptCompileDiagnostic.
    /// </summary>
    public int ErrorStartLine => _diagnostic.Location.GetLineSpan().StartLinePosition.Line;
    public int ErrorEndLine => _diagnostic.Location.GetLineSpan().EndLinePosition.Line;
    public int ErrorStartColumn => _diagnostic.Location.GetLineSpan().StartLinePosition.Character;
    public int ErrorEndColumn => _diagnostic.Location.GetLineSpan().EndLinePosition.Character;
}

public class BuildResult
{
    public List<ErrorInfo> Errors { get; } = new();
    public Assembly Assembly { get; internal set; }
    public string Source { get; internal set; }

    /// <summary>
    /// Judged only by the error list; Assembly stays null whenever errors were recorded.
    /// </summary>
    public bool IsSuccess => Errors.Count == 0;

}

public class MethodExecuteResult
{

    public object ClassInstance { get; }
    public object MethodResult { get; }
    public MethodExecuteResult(object classInstance, object methodResult)
    {
        ClassInstance = classInstance;
        MethodResult = methodResult;
    }
}

/// <summary>Builds user script code and runs its methods; callers use both the static and the extension form.</summary>
public static class CSharpScriptExt
{
    public static async Task<BuildResult> BuildAsync(this string userCode)
    {

        // Parsed as regular C# only to harvest the using directive names; the script itself is
        // compiled separately below.
        var tree = await CSharpSyntaxTree.ParseText(userCode).GetRootAsync();
        var usingNamespaces = tree.DescendantNodes()
            .OfType<UsingDirectiveSyntax>()
            .Select(u => u.Name.ToString())
            .Distinct()
            .ToList();

        // Dynamic assemblies and those loaded from bytes (empty Location) are left out, so
        // assemblies produced by earlier BuildAsync calls are not referenced.
        var scriptOptions = ScriptOptions.Default
            .AddReferences(AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic && !string.IsNullOrEmpty(a.Location)))
            .AddImports(usingNamespaces);

        var script = CSharpScript.Create(userCode, scriptOptions);
        var compilation = script.GetCompilation();
        BuildResult buildResult = new BuildResult() { Source = userCode };

        // Emit runs on the thread pool, and errors are added to buildResult there before the await
        // resumes.
        var assemblyBytes = await Task.Run(() =>
        {
            using var ms = new MemoryStream();
            var result = compilation.Emit(ms);
            if (!result.Success)
            {
                var failures = result.Diagnostics.Where(diagnostic =>
                    diagnostic.IsWarningAsError || diagnostic.Severity == DiagnosticSeverity.Error);
                foreach (var diagnostic in failures)
                {
                    _ = diagnostic.Location.GetLineSpan();
                    buildResult.Errors.Add(new ErrorInfo(diagnostic));
                }
                
            }
            return ms.ToArray();
        });

        if(buildResult.IsSuccess)
        {
            // Each successful build loads a new assembly into the current process.
            buildResult.Assembly = Assembly.Load(assemblyBytes);
        }

        return buildResult;
    }

    public static async Task<MethodExecuteResult> ExecuteUserMethod(this BuildResult buildResult, string className, string methodName, params object[] parameters)
    {
        try
        {
            // Name is the simple type name, so a class nested inside the script's submission type
            // is still found. With duplicate names, the first type GetTypes returns wins.
            var type = buildResult.Assembly.GetTypes().FirstOrDefault(t => t.Name == className);
            if (type == null)
                throw new Exception(string.Format(System.Globalization.CultureInfo.CurrentCulture, ScriptStrings.Scr_ClassNotFound, className));

            // Needs a parameterless constructor; if Activator throws, the catch below wraps the
            // exception.
            var classInstance = Activator.CreateInstance(type);
            // GetMethod with a bare name finds public methods only, and it throws
            // AmbiguousMatchException when the name is overloaded.
            var methodInfo = type.GetMethod(methodName);
            if (methodInfo != null)
            {
                var result = methodInfo.Invoke(classInstance, parameters);
                // For an async Task<byte[]> method, the runtime object can be a subclass of
                // Task<byte[]>. The loop climbs base types until it reaches Task<byte[]> and reads
                // Result, which the await has already completed.
                if (result is Task task)
                {
                    await task.ConfigureAwait(false);

                    if (methodInfo.ReturnType == typeof(Task))
                        return new MethodExecuteResult(classInstance, null);

                    var t = result.GetType();
                    while (t != null)
                    {
                        if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(Task<>))
                            return new MethodExecuteResult(classInstance, t.GetProperty("Result")?.GetValue(result));
                        t = t.BaseType;
                    }
                    return new MethodExecuteResult(classInstance, null);
                }
                // A synchronous result is returned as-is; a void method yields null.
                return new MethodExecuteResult(classInstance, result);
            }
            else
            {
                throw new Exception(string.Format(System.Globalization.CultureInfo.CurrentCulture, ScriptStrings.Scr_MethodNotFound, methodName, className));
            }
        }
        catch (Exception ex)
        {
            // The not-found exceptions thrown above are caught here too, so they arrive wrapped a
            // second time.
            throw new Exception(string.Format(System.Globalization.CultureInfo.CurrentCulture, ScriptStrings.Scr_ExecutionError, ex.Message), ex);
        }
    }

    /// <summary>
    /// Looks for instance fields first, public or private, then instance properties. If a field and
    /// a property share the name, the field wins, and static members are never found.
    /// </summary>
    public static object GetUserFieldValue(object classInstance, string fieldName)
    {
        try
        {
            var type = classInstance.GetType();
            var field = type.GetField(fieldName,
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            if (field != null)
                return field.GetValue(classInstance);

            var prop = type.GetProperty(fieldName,
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            if (prop != null)
                return prop.GetValue(classInstance);
            throw new Exception(string.Format(System.Globalization.CultureInfo.CurrentCulture, ScriptStrings.Scr_MemberNotFound, fieldName, type.Name));

        }
        catch (Exception ex)
        {
            throw new Exception(string.Format(System.Globalization.CultureInfo.CurrentCulture, ScriptStrings.Scr_ExecutionError, ex.Message), ex);
        }
    }
}

public class ScriptGlobals
{
    /// <summary>
    /// Set once at construction and exposed read-only.
    /// </summary>
    public TextWriter Output { get; }

    public ScriptGlobals(TextWriter output)
    {
        Output = output;
    }
}
