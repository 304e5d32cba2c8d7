using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Telvanex.Shared
{
    /// <summary>
    /// Type search over the loaded assemblies. Before searching, the assemblies in the application
    /// folder whose file name starts with <c>assemblyPrefix</c> are loaded, so drivers are found
    /// without being used first; an empty prefix searches only what is already loaded.
    /// </summary>
    public static class TypeHelper
    {
        /// <summary>
        /// Creatable classes in namespace <c>nameSpace</c> or one under it that implement or derive from T.
        /// </summary>
        public static IEnumerable<Type> FindTypesImplementing<T>(string nameSpace, string assemblyPrefix)
        {
            return GetTypes(assemblyPrefix).Where(t => (t.Namespace == nameSpace || t.Namespace?.StartsWith(nameSpace + ".") == true) && t.IsClass && !t.IsAbstract && typeof(T).IsAssignableFrom(t));
        }

        /// <summary>
        /// The one type FindTypesImplementing finds, or null if there is none.
        /// </summary>
        /// <exception cref="InvalidOperationException">thrown if there is more than one</exception>
        public static Type FindSingleTypeImplementing<T>(string nameSpace, string assemblyPrefix)
        {
            return FindTypesImplementing<T>(nameSpace, assemblyPrefix).SingleOrDefault();
        }

        /// <summary>
        /// The types with the given full name (namespace and name).
        /// </summary>
        public static IEnumerable<Type> FindType(string fullName, string assemblyPrefix)
        {
            return GetTypes(assemblyPrefix).Where(t => t.FullName == fullName);
        }

        private static IEnumerable<Type> GetTypes(string assemblyPrefix)
        {
            if (!string.IsNullOrEmpty(assemblyPrefix))
            {
                foreach (var file in Directory.GetFiles(AppContext.BaseDirectory, assemblyPrefix + "*.dll"))
                {
                    Assembly.LoadFrom(file);
                }
            }

            return AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic).SelectMany(GetLoadableTypes).ToList();
        }

        /// <summary>
        /// A type whose base, interfaces or declaring type cannot be loaded (missing dependency) is left out
        /// instead of failing the whole search.
        /// </summary>
        private static IEnumerable<Type> GetLoadableTypes(Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                return e.Types.Where(t => t != null && Loads(t));
            }
        }

        private static bool Loads(Type type)
        {
            try
            {
                _ = type.Namespace;
                return true;
            }
            catch (Exception e) when (e is FileNotFoundException || e is TypeLoadException)
            {
                return false;
            }
        }
    }
}
