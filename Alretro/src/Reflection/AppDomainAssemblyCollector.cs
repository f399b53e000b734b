/*
 * Serves the assemblies loaded in the current application domain and keeps a static list of
 * directories whose files can be force-loaded into it. Binding creates that list and attaches
 * handlers to the domain's AssemblyLoad and AssemblyResolve events; unbinding drops the list and
 * detaches them. The list's existence is the bound flag, so adding, clearing and loading do
 * nothing until BindApplicationDomain runs. Assemblies reflects what the domain holds at the
 * moment it is read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace Alretro.Reflection
{
	public class AppDomainAssemblyCollector : IAssemblyCollector
	{

		public static Boolean IsApplicationDomainBound
		{
			get
			{
				return assemblyDirectories != null;
			}
		}

		public void RegisterAssembly(Assembly assembly)
		{
		}

		public IEnumerable<Assembly> Assemblies
		{
			get
			{
				return AppDomain.CurrentDomain.GetAssemblies();
			}
		}

		/// <summary>
		/// Null while unbound; holds full paths, each at most once under ordinal string comparison.
		/// </summary>
		private static List<String> assemblyDirectories = null;

		public static void AddAssemblyDirectory(String directoryPath)
		{
			if (!IsApplicationDomainBound) return;
			if (directoryPath == null) throw new ArgumentNullException("directoryPath");
			// Turning the path into a full path makes relative and absolute spellings of one
			// directory count as one entry.
			directoryPath = Path.GetFullPath(directoryPath);
			if (!assemblyDirectories.Contains(directoryPath)) assemblyDirectories.Add(directoryPath);
		}

		public static void ClearAssemblyDirectories()
		{
			if (!IsApplicationDomainBound) return;
			assemblyDirectories.Clear();
		}

		public static void BindApplicationDomain()
		{
			if (IsApplicationDomainBound) return;

			assemblyDirectories = new List<String>();

			AppDomain.CurrentDomain.AssemblyLoad += CurrentDomain_AssemblyLoad;
			AppDomain.CurrentDomain.AssemblyResolve += CurrentDomain_AssemblyResolve;
		}

		public static void UnbindApplicationDomain()
		{
			if (!IsApplicationDomainBound) return;

			assemblyDirectories = null;

			AppDomain.CurrentDomain.AssemblyLoad -= CurrentDomain_AssemblyLoad;
			AppDomain.CurrentDomain.AssemblyResolve -= CurrentDomain_AssemblyResolve;
		}

		private static System.Reflection.Assembly CurrentDomain_AssemblyResolve(Object sender, ResolveEventArgs args)
		{
			return null;
		}

		private static void CurrentDomain_AssemblyLoad(Object sender, AssemblyLoadEventArgs args)
		{
		}

		/// <summary>
		/// Tries every file in each registered directory that exists, not only .dll or .exe files;
		/// files that aren't assemblies or fail to load are skipped. With loadRecursively,
		/// subdirectories are searched too.
		/// </summary>
		public static void LoadAllAssemblies(Boolean loadRecursively)
		{
			if (!IsApplicationDomainBound) return;
			foreach (var directoryPath in assemblyDirectories)
			{
				if (!Directory.Exists(directoryPath))
				{
					continue;
				}
				String[] fileAssemblies = null;
				if (loadRecursively) fileAssemblies = Directory.GetFiles(directoryPath, "*", SearchOption.AllDirectories);
				else fileAssemblies = Directory.GetFiles(directoryPath, "*", SearchOption.TopDirectoryOnly);

				foreach (String path in fileAssemblies)
				{
					try
					{
						Assembly.Load(AssemblyName.GetAssemblyName(path));
					}
					catch (FileNotFoundException) { }
					catch (BadImageFormatException) { }
					catch (FileLoadException) { }
				}
			}
		}
	}
}
