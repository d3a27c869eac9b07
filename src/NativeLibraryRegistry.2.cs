/*
 * Loads native libraries once per process and makes DllImport calls in registered assemblies use
 * those loaded handles. RegisterLibrary loads the file into a handle cache keyed
 * case-insensitively by file name, and installs DllImportResolver for the assembly once per full
 * name. The resolver later answers the runtime's lookup from that cache. A single lock guards both
 * the cache and the assembly list, and the resolver releases it before logging.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;

internal class NativeLibraryRegistry
{
    /// <summary>
    /// Lazy with its default thread-safe mode builds a single registry even when it is first used
    /// from several threads.
    /// </summary>
    private static readonly Lazy<NativeLibraryRegistry> LazyInstance = new Lazy<NativeLibraryRegistry>(() => new NativeLibraryRegistry());

    public static NativeLibraryRegistry Instance => LazyInstance.Value;

    private readonly Object _lock = new Object();

    private readonly Dictionary<String, IntPtr> _libraryHandles = new Dictionary<String, IntPtr>(StringComparer.InvariantCultureIgnoreCase);

    private readonly List<String> _registeredAssemblies = new List<String>();

    private NativeLibraryRegistry()
    {
    }

    public Boolean RegisterLibrary(Assembly assembly, String libraryFileName)
    {
        lock (this._lock)
        {
            try
            {
                if (!this._libraryHandles.ContainsKey(libraryFileName))
                {
                    // The file is looked up beside the executing assembly, not beside the assembly
                    // argument. It sits in a "win" folder on Windows and a "mac" folder on every
                    // other OS.
                    var assemblyDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                    var platformDirectory = RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "win" : "mac";
                    var libraryFilePath = Path.Combine(assemblyDirectory, platformDirectory, libraryFileName);

                    if (!File.Exists(libraryFilePath))
                    {
                        Logger.Error("Native library file not found '" + libraryFilePath + "'");
                        return false;
                    }

                    try
                    {
                        // The handle is cached before the resolver is set. If SetDllImportResolver
                        // fails, a later call skips the load and only retries the resolver.
                        this._libraryHandles[libraryFileName] = NativeLibrary.Load(libraryFilePath);
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(ex, "Cannot load native library '" + libraryFilePath + "'");
                        return false;
                    }
                }

                if (!this._registeredAssemblies.Contains(assembly.FullName, StringComparer.OrdinalIgnoreCase))
                {
                    try
                    {
                        // The runtime allows one resolver per assembly and throws
                        // InvalidOperationException for a second one. The full-name list avoids
                        // that, and the catch turns it into false.
                        NativeLibrary.SetDllImportResolver(assembly, this.DllImportResolver);
                        this._registeredAssemblies.Add(assembly.FullName);
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(ex, "Cannot set DLL import resolver");
                        return false;
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Native library registration failed");
            }

            return false;
        }
    }

    private IntPtr DllImportResolver(String libraryName, Assembly assembly, DllImportSearchPath? searchPath)
    {
        lock (this._lock)
        {
            // The key is the library name exactly as written in the DllImport attribute, matched
            // case-insensitively, so it must equal the libraryFileName passed at registration.
            if (this._libraryHandles.TryGetValue(libraryName, out var handle))
            {
                return handle;
            }
        }

        Logger.Warning("Native library '" + libraryName + "' is not registered");
        // Returning IntPtr.Zero lets the runtime fall back to its default probing for that
        // library.
        return IntPtr.Zero;
    }
}
