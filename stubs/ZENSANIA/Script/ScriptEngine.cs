// Stand-in for the C# part of the ZENSANIA scripting framework (ZENSANIA.Script), built on Roslyn scripting.
using System;
using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Scripting;
using Microsoft.CodeAnalysis.Scripting;

namespace ZENSANIA.Script
{
    /// <summary>
    /// A compiled C# script.
    /// </summary>
    public sealed class ScriptEngine : IDisposable
    {
        private readonly Script<object> script;

        private ScriptEngine(Script<object> script)
        {
            this.script = script;
        }

        /// <summary>
        /// Compiles <paramref name="code"/>; throws <see cref="ScriptCompileException"/> with the diagnostics when it does not compile.
        /// </summary>
        public static ScriptEngine Create(string code)
        {
            ScriptOptions options = ScriptOptions.Default
                .AddReferences(typeof(object).Assembly, typeof(Enumerable).Assembly)
                .AddImports("System", "System.Linq");
            Script<object> script = CSharpScript.Create<object>(code, options);
            var errors = script.Compile().Where(d => d.Severity == DiagnosticSeverity.Error).ToList();
            if (errors.Count > 0)
            {
                throw new ScriptCompileException(string.Join(System.Environment.NewLine, errors.Select(d => d.ToString())));
            }
            return new ScriptEngine(script);
        }

        /// <summary>
        /// Runs the script and returns its value; an exception thrown by the script becomes a <see cref="ScriptException"/>.
        /// </summary>
        public object Execute(object[] args)
        {
            try
            {
                return script.RunAsync().GetAwaiter().GetResult().ReturnValue;
            }
            catch (Exception e)
            {
                throw new ScriptException(e.Message, e);
            }
        }

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// The script does not compile; the message lists the diagnostics.
    /// </summary>
    public class ScriptCompileException : Exception
    {
        public ScriptCompileException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// The script threw at run time; the message is the script exception's message.
    /// </summary>
    public class ScriptException : Exception
    {
        public ScriptException(string message, Exception inner) : base(message, inner)
        {
        }
    }
}
