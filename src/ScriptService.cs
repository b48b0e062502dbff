/*
 * Reads script entries by category and key, and runs script text. Get queries the database through
 * a new DbEntities context, while CacheGet searches the cached Script set; both return an empty
 * string when nothing matches. RunLuaScript returns everything the Lua engine prints, and
 * RunCSharp returns the script's result or a prefixed error message.
 */
namespace ZENSANIA.Explorer.BLL
{
	using System;
	using System.Data;
	using System.Linq;
	using System.Text;
	using System.Runtime.CompilerServices;
	using System.ComponentModel;
	using System.Linq.Expressions;
	using ZENSANIA.Data;
	using ZENSANIA.Data.Linq;
	using ZENSANIA.Data.ORM;
	using ZENSANIA.Explorer.Entities;
	using ZENSANIA.Services;

	
	[ServiceBind(typeof(IScriptService)), ServiceObject("Lua配置服务", "")]
	public class ScriptService : DataService, IScriptService
	{
		/// <summary>
		/// RunLuaScript recreates this buffer at the start of each call, and AppendOutput fills it
		/// while the engine runs.
		/// </summary>
		private StringBuilder output;

		[MethodImpl(MethodImplOptions.NoInlining)]
		public string Get(string category, string itemKey)
		{
			string value = default(string);
			using (DbEntities context = new DbEntities())
			{
				var u = context.Scripts.Where(e => e.Category == category && e.Key == itemKey).FirstOrDefault();
				if (u != null)
				{
					value = u.Value;
				}
				else
				{
					value = string.Empty;
				}
			}
			return value;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public string CacheGet(string category, string itemKey)
		{
			var script = ZENSANIA.Data.Caching.Cache.Get<Script>().Where(e => e.Category == category && e.Key == itemKey).FirstOrDefault();
			if (script != null)
			{
				return script.Value;
			}
			return string.Empty;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void AppendOutput(object value)
		{
			// Each printed value becomes one line. Null gets a placeholder from the string table,
			// a DateTime uses a format string from the table, and any other value uses ToString.
			if (value == null)
			{
				output.AppendLine(LookupStrings.StringTable.GetString(102));
			}
			else if (value is DateTime)
			{
				output.AppendLine(((DateTime)value).ToString(LookupStrings.StringTable.GetString(114)));
			}
			else
			{
				output.AppendLine(value.ToString());
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public string RunLuaScript(string script)
		{
			output = new StringBuilder();
			using (ZENSANIA.LuaScript.ILuaEngine engine = ZENSANIA.LuaScript.LuaFramework.GetLuaEngine())
			{
				// If no engine is returned, the empty buffer is returned as an empty string.
				if (engine != null)
				{
					engine.OutAction = AppendOutput;
					try
					{
						engine.DoString(script);
					}
					finally
					{
						// The callback is detached even when DoString throws, so OutAction is
						// cleared before the engine is disposed.
						engine.OutAction = null;
					}
				}
			}
			return output.ToString();
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public string RunCSharp(string script)
		{
			string result = string.Empty;
			try
			{
				using (ZENSANIA.Script.ScriptEngine engine = ZENSANIA.Script.ScriptEngine.Create(script))
				{
					var value = engine.Execute(new object[0]);
					if (value != null)
					{
						result = value.ToString();
					}
				}
			}
			catch (ZENSANIA.Script.ScriptCompileException e)
			{
				// Compile errors and script errors come back as text, each with its own prefix
				// from the string table. Any other exception type propagates to the caller.
				result = string.Concat(LookupStrings.StringTable.GetString(156), e.Message);
			}
			catch (ZENSANIA.Script.ScriptException e)
			{
				result = string.Concat(LookupStrings.StringTable.GetString(174), e.Message);
			}
			return result;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public string RunJavaScript(string script)
		{
			return string.Empty;
		}
	}
}
