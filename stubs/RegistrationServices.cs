// Stand-in for COM registration (System.Runtime.InteropServices.RegistrationServices of
// mscorlib), compiled into VRSPatchUtil off Windows, where Mono's throws NotImplementedException.
// It records an assembly's COM classes in Mono's HKEY_CLASSES_ROOT, under CLSID\{guid}: the
// class name (Class), the assembly's full name (Assembly) and, with SetCodeBase, its CodeBase.
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace System.Runtime.InteropServices
{
    internal class RegistrationServices
    {
        public bool RegisterAssembly(Assembly oAssembly, AssemblyRegistrationFlags eFlags)
        {
            bool bAny = false;
            foreach (Type oType in ComClasses(oAssembly))
            {
                using (RegistryKey oKey = Registry.ClassesRoot.CreateSubKey(ClsidKey(oType)))
                {
                    oKey.SetValue("Class", oType.FullName);
                    oKey.SetValue("Assembly", oAssembly.FullName);
                    if ((eFlags & AssemblyRegistrationFlags.SetCodeBase) != 0)
                        oKey.SetValue("CodeBase", oAssembly.CodeBase);
                }
                bAny = true;
            }
            return bAny;
        }

        public bool UnregisterAssembly(Assembly oAssembly)
        {
            bool bAny = false;
            foreach (Type oType in ComClasses(oAssembly))
            {
                using (RegistryKey oKey = Registry.ClassesRoot.OpenSubKey(ClsidKey(oType)))
                    if (oKey == null)
                        continue;
                Registry.ClassesRoot.DeleteSubKeyTree(ClsidKey(oType));
                bAny = true;
            }
            return bAny;
        }

        /// <summary>Public classes visible to COM (by their own ComVisible, else the assembly's,
        /// else yes) with a public parameterless constructor.</summary>
        private static IEnumerable<Type> ComClasses(Assembly oAssembly)
        {
            ComVisibleAttribute oAsmVisible = oAssembly.GetCustomAttribute<ComVisibleAttribute>();
            return oAssembly.GetExportedTypes().Where(oType =>
                oType.IsClass && !oType.IsAbstract && !oType.IsGenericTypeDefinition &&
                oType.GetConstructor(Type.EmptyTypes) != null &&
                (oType.GetCustomAttribute<ComVisibleAttribute>(false) ?? oAsmVisible ?? new ComVisibleAttribute(true)).Value);
        }

        /// <summary>The class's [Guid], else one made from its name, as Mono makes none.</summary>
        private static string ClsidKey(Type oType)
        {
            Guid oGuid = oType.GUID;
            if (oGuid == Guid.Empty)
                using (MD5 oMd5 = MD5.Create())
                    oGuid = new Guid(oMd5.ComputeHash(Encoding.UTF8.GetBytes(oType.AssemblyQualifiedName)));
            return @"CLSID\{" + oGuid.ToString().ToUpperInvariant() + "}";
        }
    }
}
