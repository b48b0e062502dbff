// Stand-in for the Lua part of the ZENSANIA scripting framework (ZENSANIA.LuaScript), built on MoonSharp.
using System;
using System.Linq;
using MoonSharp.Interpreter;
using LuaState = MoonSharp.Interpreter.Script;

namespace ZENSANIA.LuaScript
{
    /// <summary>
    /// A Lua interpreter whose print output goes to <see cref="OutAction"/>.
    /// </summary>
    public interface ILuaEngine : IDisposable
    {
        Action<object> OutAction { get; set; }

        void DoString(string code);
    }

    /// <summary>
    /// Hands out Lua engines.
    /// </summary>
    public static class LuaFramework
    {
        public static ILuaEngine GetLuaEngine()
        {
            return new MoonSharpEngine();
        }

        private sealed class MoonSharpEngine : ILuaEngine
        {
            private readonly LuaState script = new LuaState(CoreModules.Preset_SoftSandbox);

            public MoonSharpEngine()
            {
                script.Globals["print"] = DynValue.NewCallback(Print);
            }

            public Action<object> OutAction { get; set; }

            public void DoString(string code)
            {
                script.DoString(code);
            }

            public void Dispose()
            {
                OutAction = null;
            }

            // One OutAction call per print: a single argument as a CLR value, several joined by tab as Lua does.
            private DynValue Print(ScriptExecutionContext context, CallbackArguments args)
            {
                Action<object> output = OutAction;
                if (output != null)
                {
                    output(args.Count == 1 ? ToClr(args[0]) : string.Join("\t", args.GetArray().Select(v => v.ToPrintString())));
                }
                return DynValue.Nil;
            }

            private static object ToClr(DynValue value)
            {
                switch (value.Type)
                {
                    case DataType.Nil:
                    case DataType.Void:
                        return null;
                    case DataType.Number:
                        return value.Number;
                    case DataType.String:
                        return value.String;
                    case DataType.Boolean:
                        return value.Boolean ? "true" : "false";
                    default:
                        return value.ToPrintString();
                }
            }
        }
    }
}
