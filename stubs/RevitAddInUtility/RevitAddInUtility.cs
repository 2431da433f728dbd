// Stand-in for Revit's add-in utility (Autodesk.RevitAddIns), which ships with Revit, a host
// program that isn't rebuilt here. It lists the Revit installs that the registry records: one
// RevitProduct for each subkey of HKEY_LOCAL_MACHINE\SOFTWARE\Autodesk\Revit (Mono keeps its
// registry in files, so the same works off Windows).
using Microsoft.Win32;
using System.Collections.Generic;

namespace Autodesk.RevitAddIns
{
    public class RevitProduct
    {
    }

    public static class RevitProductUtility
    {
        public static List<RevitProduct> GetAllInstalledRevitProducts()
        {
            List<RevitProduct> products = new List<RevitProduct>();
            using (RegistryKey revit = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Autodesk\Revit"))
            {
                if (revit != null)
                {
                    foreach (string version in revit.GetSubKeyNames())
                    {
                        products.Add(new RevitProduct());
                    }
                }
            }
            return products;
        }
    }
}
