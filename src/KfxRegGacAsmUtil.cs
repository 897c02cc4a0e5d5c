/*
 * Registers or unregisters an assembly file for COM interop, and installs or removes assemblies in
 * the global assembly cache through System.EnterpriseServices.Internal.Publish.
 */
using System.IO;
using System.Reflection;

using System.Runtime.InteropServices;
using System.EnterpriseServices.Internal;
using System.EnterpriseServices;

class KfxRegGacAsmUtil
{
    #region Public methods

    public void RegisterAssembly(string strAsmName)
    {
        RegistrationServices reg = new RegistrationServices();
        Assembly asm = Assembly.LoadFrom(strAsmName);
        // SetCodeBase records the assembly's file location in the registration, so COM clients can
        // load it from that path.
        reg.RegisterAssembly(asm, AssemblyRegistrationFlags.SetCodeBase);
    }

    public void UnRegisterAssembly(string strAsmName)
    {
        RegistrationServices reg = new RegistrationServices();
        Assembly asm = Assembly.LoadFrom(strAsmName);
        reg.UnregisterAssembly(asm);
    }

    public void GacInstall(string strAsm)
    {
        if (File.Exists(strAsm))
        {
            // Only an existing file whose assembly name carries a public key, that is a
            // strong-named assembly, is installed; anything else is skipped silently.
            bool bStrongName = Assembly.LoadFile(strAsm).GetName().GetPublicKey().Length > 0;
            if (bStrongName)
            {
                Publish pub = new Publish();
                pub.GacInstall(strAsm);
            }
        }
    }

    // Returns true if assembly existed in the GAC.
    public bool GacRemove(string strAsm)
    {
        bool bResult = false;

        if (!string.IsNullOrEmpty(strAsm))
        {
            // Bind to the assembly; one that is not installed leaves asm null.
            Assembly asm = null;
            try
            {
                // Assembly.Load takes an assembly display name, not a file path; the GAC entry is
                // then removed by the location the runtime resolved. Load errors other than
                // FileNotFoundException propagate.
                asm = Assembly.Load(strAsm);
            }
            catch (FileNotFoundException)
            {
            }
            if (asm != null)
            {
                Publish pub = new Publish();
                pub.GacRemove(asm.Location);
                bResult = true;
            }
        }

        return bResult;
    }

    #endregion
}
