/*
 * Implements the script-side module loader: a global `require` plus a `package` table holding
 * search paths, a `searchers` list, and aliases of the registry's loaded and preload tables.
 * `require` first checks the loaded table; if the name is absent, it asks each searcher in order
 * for a loader. The searchers try the preload table, then `?` templates in `package.path` for
 * script files, then in `package.dotnetpath` for assemblies that export a module type. Each
 * searcher reaches the `package` table through upvalue 1, so the fields set in `OpenModule` decide
 * their behaviour at every call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using YScript.Locales;
using YScript.Modules;

namespace YScript.Libraries
{
	[Module("package", IsGlobal = true)]
	public class PackageLibrary : BaseScriptModule
	{
		/// <summary>
		/// Names of the environment variables read by `SetPath`; the version-suffixed form is tried
		/// first.
		/// </summary>
		public const string YScriptPathVar = "YSCRIPT_PATH";
		public const string YScriptDotnetPathVar = "YSCRIPT_DOTNET_PATH";
		public const string YScriptDirSep = "/";
		public const string YScriptPathSep = ";";
		/// <summary>
		/// In path templates, every `?` is replaced by the module name and a leading `!` by the
		/// executable directory; `;` separates templates.
		/// </summary>
		public const string YScriptPathMark = "?";
		public const string YScriptPathExeDir = "!";
		/// <summary>
		/// Only published through `package.config` in this class.
		/// </summary>
		public const string YScriptIgnoreMark = "-";

		/// <summary>
		/// Registry key of the table whose `__gc` metamethod passes each stored entry to
		/// `UnloadDotnetLib`.
		/// </summary>
		public const string DotnetLibs = "_DOTNETLIBS";

		public const string SearchersTableName = "searchers";

		[Ignore]
		public int Require(IScript script)
		{
			// Stack after these steps: 1 = name, 2 = loaded table; `FindLoader` then puts the
			// searchers table at 3 and the loader and its extra value above it.
			string name = script.CheckString(1);
			script.Top(1);
			script.GetField(script.RegistryIndex, ScriptAuxiliary.LoadedTable);
			int loadedIndex = 2;
			script.GetField(loadedIndex, name);
			if (script.ToBoolean(-1))
			{
				return 1;
			}
			script.Pop(1);
			FindLoader(script, name);
			// Swaps the loader and its extra value so that `PushStack(-3)` below picks the extra
			// value. The call runs loader(name, extra) with one result.
			script.Rotate(-2, 1);
			script.PushStack(1);
			script.PushStack(-3);
			script.Call(2, 1);
			if (!script.IsNil(-1))
			{
				script.SetField(loadedIndex, name);
			}
			else
			{
				script.Pop(1);
			}
			// A loader that returns nil and stores nothing itself still marks the module as loaded
			// with `true`, so a second `require` does not search again.
			if (script.GetField(loadedIndex, name) == ScriptValueType.Nil)
			{
				script.PushBool(true);
				script.Copy(-1, -2);
				script.SetField(loadedIndex, name);
			}
			// Returns the module value followed by the searcher's extra value, such as a file name
			// or ":preload:".
			script.Rotate(-2, 1);
			return 2;
		}

		[Function("searchpath")]
		public int SearchPath(IScript script)
		{
			string name = script.CheckString(1);
			string path = script.CheckString(2);
			string sep = script.OptionalString(3, ".");
			string dirSep = script.OptionalString(4, YScriptDirSep);
			// On failure the helper has already pushed the error text; the fail value is inserted
			// below it so the caller gets (fail, message).
			if (SearchPath(script, name, path, sep, dirSep) == null)
			{
				script.PushFail();
				script.Insert(-2);
				return 2;
			}
			return 1;
		}

		protected void PushErrorNotFound(IScript script, string path)
		{
			StringBuilder sb = new StringBuilder();
			sb.Append(SRPackageLib.NoFile).Append(" '");
			// Turns "a.yes;b.yes" into "NoFile 'a.yes'" plus a new line and tab before "NoFile
			// 'b.yes'". NoFile is the localized text.
			path = path.Trim(YScriptPathSep[0]);
			sb.Append(path.Replace(YScriptPathSep, $"'{Environment.NewLine}\t{SRPackageLib.NoFile} '"));
			sb.Append("'");
			script.PushString(sb.ToString());
		}

		/// <summary>
		/// Pushes either the first existing candidate or the not-found message, and returns the
		/// candidate or null. Example: name "a.b", sep ".", dirSep "/", path "./?.yes" checks
		/// "./a/b.yes". An empty sep leaves the name unchanged.
		/// </summary>
		protected string SearchPath(IScript script, string name, string path, string sep, string dirSep)
		{
			if (!string.IsNullOrEmpty(sep))
			{
				name = name.Replace(sep, dirSep);
			}
			path = path.Replace(YScriptPathMark, name);
			string[] split = path.Split(new string[] { YScriptPathSep }, StringSplitOptions.RemoveEmptyEntries);
			foreach (var item in split)
			{
				if (script.Host.FileExists(item))
				{
					script.PushString(item);
					return item;
				}
			}
			PushErrorNotFound(script, path);
			return null;
		}

		protected string FindFile(IScript script, string name, string pname, string dirSep)
		{
			// Upvalue 1 is the `package` table. The field value stays on the stack below whatever
			// `SearchPath` pushes.
			script.GetField(script.UpValIndex(1), pname);
			string path = script.ToString(-1);
			if (path == null) script.Error(SRPackageLib.Err_PackagePathMustBeString);
			return SearchPath(script, name, path, ".", dirSep);
		}

		/// <summary>
		/// On success returns the loaded chunk and the file name. On failure raises an error naming
		/// the module (argument 1), the file, and the load message on top.
		/// </summary>
		protected int CheckLoad(IScript script, bool status, string filename)
		{
			if (status)
			{
				script.PushString(filename);
				return 2;
			}
			string detail = string.Format(SRPackageLib.Err_ErrorLoadingModuleFromFile, script.ToString(1), filename);
			detail += Environment.NewLine + "\t" + script.ToString(-1);
			return script.Error(detail);
		}

		protected int SearcherPreload(IScript script)
		{
			string name = script.CheckString(1);
			script.GetField(script.RegistryIndex, ScriptAuxiliary.PreloadTable);
			if (script.GetField(-1, name) == ScriptValueType.Nil)
			{
				script.PushStringFormat(SRPackageLib.Err_NoFieldPreload, name);
				return 1;
			}
			// Returns the preload entry as loader and ":preload:" as its extra value. A miss
			// returns only a message, which `FindLoader` collects.
			script.PushString(":preload:");
			return 2;
		}

		protected int SearcherScript(IScript script)
		{
			string name = script.CheckString(1);
			string scriptFile = FindFile(script, name, "path", YScriptDirSep);
			if (scriptFile == null)
			{
				return 1;
			}
			return CheckLoad(script, script.LoadFile(scriptFile, FileMode.BinaryOrText) == ScriptStatus.Ok, scriptFile);
		}

		/// <summary>
		/// A ReflectionTypeLoadException still lets the loadable types be searched. The match is
		/// the first non-abstract `BaseScriptModule` type whose resolved module name equals the
		/// requested name exactly, with the dots unchanged.
		/// </summary>
		private static Type FindModuleType(Assembly assembly, string name)
		{
			Type[] types;
			try
			{
				types = assembly.GetExportedTypes();
			}
			catch (ReflectionTypeLoadException ex)
			{
				types = ex.Types.Where(t => t != null).ToArray();
			}

			return types.FirstOrDefault(t =>
				!t.IsAbstract &&
				typeof(BaseScriptModule).IsAssignableFrom(t) &&
				string.Equals(t.ResolveModuleName(), name, StringComparison.Ordinal));
		}

		/// <summary>
		/// Returns one message string on any miss, or a loader that opens a fresh module instance
		/// plus the assembly path.
		/// </summary>
		protected int SearcherDotnet(IScript script)
		{
			string name = script.CheckString(1);
			string dotnetFile = FindFile(script, name, "dotnetpath", YScriptDirSep);
			if (dotnetFile == null)
			{
				return 1;
			}
			Assembly assembly;
			try
			{
				assembly = Assembly.LoadFrom(dotnetFile);
			}
			catch (Exception ex)
			{
				script.PushStringFormat(SRPackageLib.Err_ErrorLoadingDotnetAssembly, dotnetFile, ex.Message);
				return 1;
			}
			Type moduleType = FindModuleType(assembly, name);
			if (moduleType == null)
			{
				script.PushStringFormat(SRPackageLib.Err_DotnetModuleNotFoundInAssembly, name, dotnetFile);
				return 1;
			}
			BaseScriptModule module = (BaseScriptModule)Activator.CreateInstance(moduleType);
			script.PushFunction(s =>
			{
				module.OpenModule(s);
				return 1;
			});
			script.PushString(dotnetFile);
			return 2;
		}

		/// <summary>
		/// Relies on `Require`'s stack: the searchers table lands at index 3. On return, the loader
		/// and its extra value are left on top.
		/// </summary>
		protected void FindLoader(IScript script, string name)
		{
			if (script.GetField(script.UpValIndex(1), SearchersTableName) != ScriptValueType.Table)
			{
				script.Error(SRPackageLib.Err_PackageSearchersMustBeTable);
			}
			StringBuilder sb = new StringBuilder();
			for (int i = 1; true; i++)
			{
				// Reaching the end of the list raises ModuleNotFound with every collected searcher
				// message, each on its own tab-indented line.
				if (script.RawGetI(3, i) == ScriptValueType.Nil)
				{
					script.Pop(1);
					script.Error(SRPackageLib.Err_ModuleNotFound, name, sb.ToString());
				}
				script.PushString(name);
				// Asking for two results pads a one-value return with nil. A message therefore
				// sits at -2, with nil at -1.
				script.Call(1, 2);
				if (script.IsFunction(-2))
				{
					// found decent loader function
					return;
				}
				if (script.IsString(-2))
				{
					script.Pop(1);
					sb.AppendLine().Append("\t");
					sb.Append(script.ToString(-1));
					script.Pop(1);
				}
				else
				{
					// Results that are neither a function nor a string are dropped silently.
					script.Pop(2);
				}
			}
		}

		/// <summary>
		/// Expects the `package` table on top. Each searcher becomes a closure with `package` as
		/// its only upvalue, stored at 1, 2 and 3 in the order preload, script, dotnet.
		/// </summary>
		protected void CreateSearchersTable(IScript script)
		{
			ExternalFunction[] searchers = new ExternalFunction[] { SearcherPreload, SearcherScript, SearcherDotnet };
			script.PushNewTable();
			for (int i = 0, num = searchers.Length; i < num; i++)
			{
				script.PushStack(-2);
				script.PushClosure(searchers[i], 1);
				script.RawSetI(-2, i + 1);
			}
			script.SetField(-2, SearchersTableName);
		}

		/// <summary>
		/// Hook with an empty body here; `GcDotnetLib` passes it each entry of the libs table.
		/// </summary>
		protected virtual void UnloadDotnetLib(object registration)
		{
		}

		protected int GcDotnetLib(IScript script)
		{
			// Walks from the last entry down to 1, so later entries are handed over first.
			for (int i = script.GetLen(1); i >= 1; i--)
			{
				script.RawGetI(1, i);
				UnloadDotnetLib(script.ToUserData(-1));
				script.Pop(1);
			}
			return 0;
		}

		/// <summary>
		/// Leaves the stack as it found it: the sub-table and its new metatable are both popped.
		/// </summary>
		protected void CreateDotnetLibsTable(IScript script)
		{
			script.GetSubTable(script.RegistryIndex, DotnetLibs);
			script.PushNewTable();
			script.PushFunction(GcDotnetLib).SetField(-2, "__gc");
			script.SetMetatable(-2);
			script.Pop(1);
		}

		/// <summary>
		/// A truthy registry value YSCRIPT_NOENV makes `SetPath` ignore the environment variables.
		/// </summary>
		protected bool NoEnv(IScript script)
		{
			script.GetField(script.RegistryIndex, "YSCRIPT_NOENV");
			bool result = script.ToBoolean(-1);
			script.Pop(1);
			return result;
		}

		/// <summary>
		/// set a path
		/// </summary>
		protected void SetPath(IScript script, string fieldName, string envName, string defaultPath)
		{
			string executableRoot = script.Host.ExecutablePath.TrimEnd('/', '\\');
			string path = script.Host.GetEnv(envName + script.Version.ToString(2)) ?? script.Host.GetEnv(envName);
			if (path == null || NoEnv(script))    // no environment variable?
			{
				path = defaultPath;    // use default
			}
			else
			{
				// Only the first ";;" is expanded. Example: "a;;b" with default "D;" gives
				// "a;D;b". The first ';' is kept, the default is inserted, and the rest resumes
				// after the second ';'.
				int p = path.IndexOf(";;");
				if (p >= 0)
				{    // is there a double ';;'?
					StringBuilder ph = new StringBuilder();
					ph.Append(path, 0, p + 1);
					ph.Append(defaultPath);
					ph.Append(path, p + 2, path.Length - p - 2);
					path = ph.ToString();
				}
			}
			// Pushes the result with every `!` replaced by the executable directory (trailing
			// slashes trimmed), then stores it in the `package` table at -2.
			script.GSub(path, YScriptPathExeDir, executableRoot);  /* configure path for script files */
			script.SetField(-2, fieldName);  /* package.path */
		}

		protected string GetPathDefault(IScript script)
		{
			string vs = script.Version.ToString(2);
			string[] packagePaths = new string[] {
				YScriptPathExeDir+$"{YScriptDirSep}yes{YScriptDirSep}", //the place kept for script libraries, yes=yscript
				YScriptPathExeDir+$"{YScriptDirSep}modules{YScriptDirSep}",
				YScriptPathExeDir+$"{YScriptDirSep}",
				$".{YScriptDirSep}",
                script.Host.UserPath+$"{YScriptDirSep}lorlarel{YScriptDirSep}yscript{YScriptDirSep}"+vs+$"{YScriptDirSep}",
				script.Host.SharePath+$"{YScriptDirSep}lorlarel{YScriptDirSep}yscript{YScriptDirSep}"+vs+$"{YScriptDirSep}"
			};
			StringBuilder vb = new StringBuilder();
			foreach (var item in packagePaths)
			{
				// Each directory yields two templates, for example "./?.yes;./?/init.yes;". The
				// trailing ';' keeps a ";;" expansion separated from what follows.
				vb.Append(item).Append($"{YScriptPathMark}.yes{YScriptPathSep}");
				vb.Append(item).Append($"{YScriptPathMark}{YScriptDirSep}init.yes{YScriptPathSep}");
			}
			return vb.ToString();
		}

		protected string GetDotnetPathDefault(IScript script)
		{
			string vs = script.Version.ToString(2);
			string[] packagePaths = new string[] {
				$"{YScriptPathExeDir}{YScriptDirSep}modules{YScriptDirSep}",
				$"{YScriptPathExeDir}{YScriptDirSep}",
				$".{YScriptDirSep}",
				script.Host.UserPath+$"{YScriptDirSep}lorlarel{YScriptDirSep}yscript{YScriptDirSep}"+vs+$"{YScriptDirSep}",
				script.Host.SharePath+$"{YScriptDirSep}lorlarel{YScriptDirSep}yscript{YScriptDirSep}"+vs+$"{YScriptDirSep}"
			};
			StringBuilder vb = new StringBuilder();
			foreach (var item in packagePaths)
			{
				vb.Append(item).Append($"{YScriptPathMark}.dll{YScriptPathSep}");
				// The second template uses `?` twice, so "a.b" also tries "dir/a/b/a/b.dll".
				vb.Append(item).Append($"{YScriptPathMark}{YScriptDirSep}{YScriptPathMark}.dll{YScriptPathSep}");
			}
			return vb.ToString();
		}

		/// <summary>
		/// These entries carry no function; the fields get their real values in `OpenModule`.
		/// </summary>
		protected override void BuildModuleFunctions(Dictionary<string, ExternalFunction> funcs)
		{
			base.BuildModuleFunctions(funcs);
			funcs["preload"] = null;
			funcs["dotnetpath"] = null;
			funcs["path"] = null;
			funcs[SearchersTableName] = null;
			funcs["loaded"] = null;
		}

		public override void OpenModule(IScript script)
		{
			// Runs before `base.OpenModule` and leaves the stack unchanged. The steps below rely
			// on the `package` table being at -1 (or at -2 after a push).
			CreateDotnetLibsTable(script);
			base.OpenModule(script);
			CreateSearchersTable(script);
			/* set field 'path' */
			SetPath(script, "path", YScriptPathVar, GetPathDefault(script));
			/* set field 'dotnetpath'*/
			SetPath(script, "dotnetpath", YScriptDotnetPathVar, GetDotnetPathDefault(script));
			// `package.config` lists the directory separator, path separator, name mark,
			// executable-dir mark and ignore mark, one per line.
			script.PushString(YScriptDirSep+"\n"+
			                  YScriptPathSep+"\n"+
							  YScriptPathMark+"\n"+
							  YScriptPathExeDir+"\n"+
							  YScriptIgnoreMark+"\n").SetField(-2, "config");
			/* set field 'currentroot' */
			string vs = script.Version.ToString(2);
			script.PushString(script.Host.ExecutablePath.TrimEnd('/', '\\') + $"{YScriptDirSep}modules").SetField(-2, "currentroot");
			/* set field 'userpath' */
			script.PushString(script.Host.UserPath).SetField(-2, "userpath");
			/* set field 'userroot' */
			script.PushString(script.Host.UserPath+$"{YScriptDirSep}lorlarel{YScriptDirSep}yscript{YScriptDirSep}" + vs).SetField(-2, "userroot");
			/* set field 'globalroot' */
			script.PushString(script.Host.SharePath+$"{YScriptDirSep}lorlarel{YScriptDirSep}yscript{YScriptDirSep}" + vs).SetField(-2, "globalroot");
			// `package.loaded` and `package.preload` are the same tables that `Require` and
			// `SearcherPreload` read from the registry.
			script.GetSubTable(script.RegistryIndex, ScriptAuxiliary.LoadedTable);
			script.SetField(-2, "loaded");
			script.GetSubTable(script.RegistryIndex, ScriptAuxiliary.PreloadTable);
			script.SetField(-2, "preload");
			script.PushGlobalTable();
			// `require` is registered in the global table with `package` as upvalue 1, which
			// `FindLoader` and `FindFile` read. The global table is then popped.
			script.PushStack(-2);
			script.SetFunctions(new Dictionary<string, ExternalFunction> { { "require", Require } }, 1);
			script.Pop(1);
		}
	}
}
