/*
 * On Linux, finds PKCS#11 driver libraries by walking /usr/lib for shared objects whose
 * lower-cased file names contain pkcs11, etp or token. It keeps only those that export the PKCS#11
 * function list and that load through Pkcs11Interop with a non-null GetInfo. A libdl resolver is
 * installed on Pkcs11Interop's assembly before any loading, and other platforms get an empty list.
 */
using System.Reflection;
using System.Runtime.InteropServices;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;

namespace MiriVo.Pki.cert
{
    public class Pkcs11LibraryScanner
    {
        public List<string> Scan()
        {
            var detected = new List<string>();

            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                return detected;

            FixLibdlDependency();

            string searchPath = "/usr/lib";

            try
            {
                // GetFiles gathers the whole tree before the loop; unreadable subdirectories are
                // skipped, so modules elsewhere in the tree are still found.
                var files = Directory.GetFiles(searchPath, "*.so*", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = 0 });

                foreach (var file in files)
                {
                    var fileName = Path.GetFileName(file).ToLower();

                    if (fileName.Contains("pkcs11") || fileName.Contains("etp") || fileName.Contains("token"))
                    {
                        if (ValidateLibrary(file))
                        {
                            detected.Add(file);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[Scan] Error: {ex.Message}");
            }

            return detected;
        }

        private bool ValidateLibrary(string path)
        {
            // The symbol probe runs first, so a file that only matches the name filter is never
            // loaded as a module.
            if (!Pkcs11SymbolProbe.ExportsFunctionList(path))
                return false;

            try
            {
                var factories = new Pkcs11InteropFactories();

                // Loading initializes the module; the using block disposes it so a probe does not
                // leave the library loaded.
                using (var lib = factories.Pkcs11LibraryFactory.LoadPkcs11Library(factories, path, AppType.SingleThreaded))
                {
                    return lib.GetInfo() != null;
                }
            }
            catch
            {
                return false;
            }
        }

        private void FixLibdlDependency()
        {
            try
            {
                // Any import whose name contains dl is sent to libdl.so.2; returning IntPtr.Zero
                // lets every other import use default resolution. A resolver can be set only once
                // per assembly, so a second Scan call lands in the catch and logs a warning while
                // the first resolver stays in place.
                NativeLibrary.SetDllImportResolver(typeof(Pkcs11InteropFactories).Assembly, (name, assembly, path) =>
                {
                    if (name.Contains("dl"))
                    {
                        return NativeLibrary.Load("libdl.so.2");
                    }
                    return IntPtr.Zero;
                });
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[FixLibdlDependency] Warning: {ex.Message}");
            }
        }
    }
}
