/*
 * Connects SMath's plugin evaluation interfaces to function objects loaded by reflection from a
 * liblsoda assembly beside the plugin that matches the process bitness. Initialize loads that
 * assembly, finds classes assignable to liblsoda.IFunction that expose a static int[] Arguments
 * field, and creates one instance per argument count. Each instance is keyed by the TermInfo it
 * reports. Both evaluation methods find an instance by name, type and argument count, then forward
 * the call through InvokeMember and copy the out or ref value back. Log lines are appended to
 * log.txt next to the assembly, and Dispose deletes that file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Security.Permissions;
using System.IO;
using System.Text;
using System.Runtime.InteropServices;
using SMath.Manager;
using SMath.Math;
using SMath.Math.Numeric;

namespace lsoda
{
	public class Plugin : IPluginLowLevelEvaluationFast, IPluginHandleEvaluation, IDisposable, IPluginMathNumericEvaluation
	{
		/// <summary>
		/// Maps each reported term to the object that evaluates it. Only Initialize fills it, and
		/// before that call it is null.
		/// </summary>
		private Dictionary<TermInfo, object> _functions;
		/// <summary>
		/// Stays null on Mono, or when loading fails before this assignment. In either case both
		/// evaluation methods return false.
		/// </summary>
		private Type _iFunction = null;

		/// <summary>
		/// Demands write access to the path and returns false if Demand throws, so the logging
		/// methods skip writing without raising an error.
		/// </summary>
		private static bool CanWrite(string path)
		{
			FileIOPermission p = new FileIOPermission(FileIOPermissionAccess.Write, path);
			try
			{
				// even if the file doesn't exist, we need to demand permission to write in this location
				// doing so directory would normally fail anyway but it would THROW an exception instead :-(
				p.Demand();
				return true;
			}
			catch { }
			return false;
		}

		public TermInfo[] GetTermsHandled(SessionProfile sessionProfile)
		{
			// Depends on Initialize having created _functions, because Select on a null dictionary
			// throws.
			return _functions.Select(f => f.Key).ToArray();
		}

		public static string AssemblyDirectory
		{
			get
			{
				// CodeBase is a URI, so it goes through Uri.LocalPath before the directory name is
				// taken.
				return Path.GetDirectoryName(new Uri(Assembly.GetExecutingAssembly().CodeBase).LocalPath);
			}
		}

		public string AssemblyTitle
		{
			get
			{
				object[] attributes = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyTitleAttribute), false);
				if (attributes.Length > 0)
				{
					AssemblyTitleAttribute titleAttribute = (AssemblyTitleAttribute)attributes[0];
					if (titleAttribute.Title != "")
					{
						return titleAttribute.Title;
					}
				}
				// Used when the assembly has no title attribute or its title is empty.
				return Path.GetFileNameWithoutExtension(Assembly.GetExecutingAssembly().CodeBase);
			}
		}

		public static string LogFile
		{
			get
			{
				return Path.Combine(AssemblyDirectory, @"log.txt");
			}
		}
		
		public static string LsodaLibrary
		{
			get
			{
				// For example, a 64-bit process resolves this to liblsoda64.dll in the plugin
				// directory.
				return Path.Combine(AssemblyDirectory, string.Format(@"liblsoda{0}.dll", Is64Bit ? "64" : "32"));
			}
		}

		public static bool Is64Bit
		{
			get
			{
				// An 8-byte pointer means the process runs as 64-bit.
				return Marshal.SizeOf(typeof(System.IntPtr)) == 8;
			}
		}
		
		public static bool IsRunningOnMono
		{
			get
			{
				return Type.GetType("Mono.Runtime") != null;
			}
		}

		public static void LogInfo(string format, params object[] list)
		{
			if (!CanWrite(LogFile)) return;
			try
			{
				string message = string.Format(format, list);
				string time = DateTime.Now.ToLongTimeString();
				string date = DateTime.Now.ToShortDateString();
				message = string.Format(@"{0} {1} [INFO ] {2}{3}", date, time, message, Environment.NewLine);
				File.AppendAllText(LogFile, message, Encoding.UTF8);
			}
			catch { }
		}

		public static void LogError(string format, params object[] list)
		{
			if (!CanWrite(LogFile)) return;
			try
			{
				string message = string.Format(format, list);
				string time = DateTime.Now.ToLongTimeString();
				string date = DateTime.Now.ToShortDateString();
				message = string.Format(@"{0} {1} [ERROR] {2}{3}", date, time, message, Environment.NewLine);
				File.AppendAllText(LogFile, message, Encoding.UTF8);
			}
			catch { }
		}

		public void Initialize()
		{
			_functions = new Dictionary<TermInfo, object>();

			try
			{
				var v = Assembly.GetExecutingAssembly().GetName().Version;
				var buildDate = new DateTime(2000, 1, 1).AddDays(v.Build).AddSeconds(2 * v.Revision);

				LogInfo("[Plugin.Initialize()] OS: {0}", Environment.OSVersion);
				LogInfo("[Plugin.Initialize()] .Net: {0}", Environment.Version);
				LogInfo("[Plugin.Initialize()] Is64Bit() = " + Is64Bit.ToString());
				LogInfo("[Plugin.Initialize()] {0}, version {1}, {2} {3}", AssemblyTitle, v, buildDate.ToLongDateString(), buildDate.ToLongTimeString());

                // On Mono nothing is loaded, so the plugin reports no terms and declines every
                // evaluation.
                if (!IsRunningOnMono)
                {
                    //	reflection load lsoda liblsoda.dll
                    Assembly asm = Assembly.LoadFile(LsodaLibrary);
                    //	get liblsoda.IFunction type
                    _iFunction = asm.GetType("liblsoda.IFunction");

                    //	get all instances of the classes inherited from IFunction
                    foreach (Type type in asm.GetTypes())
                    {
                        if (type.IsClass && _iFunction.IsAssignableFrom(type))
                        {
                            //	create instance of IFunction, init by arg_count (Arguments)
                            var fld = type.GetField("Arguments", BindingFlags.Static | BindingFlags.Public | BindingFlags.GetField);
                            if (fld == null)
                                continue;
                            // For example, Arguments = {3, 4} creates two instances, one built
                            // with the int argument 3 and one with 4.
                            foreach (int args in (int[])fld.GetValue(null))
                            {
                                object obj = Activator.CreateInstance(type, args);
                                //	query TermInfo, language english
                                TermInfo info = (TermInfo)_iFunction.InvokeMember("GetTermInfo", BindingFlags.InvokeMethod, null, obj, new object[] { "ENG" });
                                // Dictionary.Add throws on a duplicate TermInfo. The outer catch
                                // then logs the error, and the remaining types are not loaded.
                                _functions.Add(info, obj);
                            }
                        }
                    }

                    foreach (var item in _functions)
                    {
                        LogInfo("[Plugin.Initialize()] {0}({1}) - {2}", item.Key.Text, item.Key.ArgsCount, item.Key.Description);
                    }
                }
			}
			catch (Exception ex)
			{
				LogError("[Plugin.Initialize()] " + ex.Message);
			}
			// Runs even after a caught error, so the count shows how many functions were
			// registered before the failure.
			LogInfo("[Plugin.Initialize()] Successfully. {0} function(s) loaded.", _functions.Count);
		}

		public bool TryEvaluateExpression(Entry value, Store context, out Entry result)
		{
			result = null;
			if (_iFunction == null) return false;

			//	which function should be called?
			var item = _functions.FirstOrDefault(f => f.Key.Text.Equals(value.Text)
				&& f.Key.Type == value.Type
				&& f.Key.ArgsCount == value.ArgsCount);

			// A default pair has a null key, so matching it means no registered function fits the
			// name, type and argument count.
			if (item.Equals(default(KeyValuePair<TermInfo, object>))) return false;

			bool retVal = false;
			try
			{
				//	function has been found - start numeric evaluation
				var args = new object[] { value, context, result };
				retVal = (bool)_iFunction.InvokeMember("TryEvaluateExpression", BindingFlags.InvokeMethod, null, item.Value, args);
				//	get the result very complicated...
				result = (Entry)args[2];
			}
			catch (Exception ex)
			{
				// Reflection wraps exceptions from the target method, so the inner message is the
				// one that describes the real failure.
				string message = ex.InnerException == null ? ex.Message : ex.InnerException.Message;
				LogError("[Plugin.TryEvaluateExpression()] {0}({1}) {2}", value.Text, value.ArgsCount, message);
				// Rethrows with the plain message so the caller sees the function's own error text
				// rather than the reflection wrapper.
				throw new Exception(message);
			}
			return retVal;
		}

		public bool NumericEvaluation(Term value, TNumber[] args, ref TNumber result)
		{
			if (_iFunction == null) return false;

			//	which function should be called?
			var item = _functions.FirstOrDefault(f => f.Key.Text.Equals(value.Text)
				&& f.Key.Type == value.Type
				&& f.Key.ArgsCount == value.ArgsCount);

			if (item.Equals(default(KeyValuePair<TermInfo, object>))) return false;

			bool retVal = false;
			try
			{
				//	function has been found - start numeric evaluation
				var p = new object[] { value, args, result };
				retVal = (bool)_iFunction.InvokeMember("NumericEvaluation", BindingFlags.InvokeMethod, null, item.Value, p);
				// Reads back the by-reference result that the invoked method wrote into slot 2 of
				// the argument array.
				result = (TNumber)p[2];
			}
			catch (Exception ex)
			{
				string message = ex.InnerException == null ? ex.Message : ex.InnerException.Message;
				LogError("[Plugin.NumericEvaluation()] {0}({1}) {2}", value.Text, value.ArgsCount, message);
				throw new Exception(message);
			}
			return retVal;
		}

		public void Dispose()
		{
			try
			{
				// Removes the log when the plugin is disposed, so entries last only for one plugin
				// lifetime.
				if (File.Exists(LogFile))
					File.Delete(LogFile);
			}
			catch { }
		}
	}
}
