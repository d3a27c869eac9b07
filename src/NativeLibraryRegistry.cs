/*
 * Loads named native libraries once from a platform subfolder beside the executing assembly, and
 * makes the DllImport declarations of registered assemblies resolve to those loaded handles.
 * RegisterLibrary does both steps under one lock. It stores each handle in a name-keyed map, then
 * installs DllImportResolver once per assembly full name. Later, when the runtime binds an import,
 * the resolver looks the import's name up in that map. Registration should happen before the first
 * P/Invoke into the library, since a resolver only affects imports that are bound after it is set.
 */
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

#pragma warning disable CS1591

/// <summary>
/// Manages the native library loading and import resolving.
/// </summary>
internal class NativeLibraryRegistry
{
    #region Singleton

    /// <summary>
    /// Instance of singleton class.
    /// </summary>
    public static NativeLibraryRegistry Instance => _lazyInstance.Value;

    /// <summary>
    /// Lazily instantiated instance.
    /// </summary>
    private static readonly Lazy<NativeLibraryRegistry> _lazyInstance = new(() => new NativeLibraryRegistry());
 
    #endregion

    /// <summary>
    /// Guards both the library map and the assembly list, so concurrent registrations cannot load
    /// the same library twice or set a resolver twice.
    /// </summary>
    private readonly object _locker = new();
    /// <summary>
    /// Keys ignore case, so "Lib.dll" and "lib.DLL" share one loaded handle and one resolver
    /// lookup.
    /// </summary>
    private readonly Dictionary<String, nint> _libraryMap = new(StringComparer.InvariantCultureIgnoreCase);
    /// <summary>
    /// Full names of assemblies that already have the resolver; SetDllImportResolver throws if
    /// called a second time for the same assembly, so this list keeps each assembly to one call.
    /// </summary>
    private readonly List<String> _libraryAssemblies = new();

    /// <summary>
    /// Private constructor for singleton pattern.
	/// </summary>
    private NativeLibraryRegistry()
    {
    }

    /// <summary>
    /// Registers the input library for the input assembly.
    /// </summary>
    /// <param name="assembly">The assembly to register the library for.</param>
    /// <param name="libraryName">The name of the library.</param>
    /// <returns>True if the registration is successful, False if not.</returns>
    public Boolean RegisterLibrary(Assembly assembly, String libraryName)
    {
        // Stays false on every failure path, including exceptions caught by the outer handler.
        var success = false;

        lock (_locker)
        {
            try
            {
                // Load the library
                if (!_libraryMap.ContainsKey(libraryName))
                {
                    // Get the current directory.
                    var currentDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

                    // Build the complete path to the library.
                    var subfolder = RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "x64" : "Mac";
                    // For example, on Windows with "a.dll" this gives "<assembly
                    // folder>\x64\a.dll"; every other OS uses the "Mac" subfolder.
                    var libraryPath = Path.Combine(currentDir, subfolder, libraryName);
                    if (!File.Exists(libraryPath))
                    {
                        Logger.Error("Unable to find the specified native library at " + libraryPath);
                        // Returning inside the lock block still releases the lock; no map entry is
                        // added, so a later call retries.
                        return false;
                    }

                    // Load the windows library from the binaries folder.
                    try
                    {
                        // The handle is stored only after Load succeeds, so a failed load leaves
                        // no entry behind.
                        _libraryMap[libraryName] = NativeLibrary.Load(libraryPath);
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(ex, "Unable to load the specified native library at " + libraryPath);
                        return false;
                    }
                }

                // Register the Dll import resolver for the assembly if required
                if (!_libraryAssemblies.Contains(assembly.FullName, StringComparer.OrdinalIgnoreCase))
                {
                    try
                    {
                        // The resolver is per assembly and serves every DllImport in it, not just
                        // this library.
                        NativeLibrary.SetDllImportResolver(assembly, DllImportResolver);
                        _libraryAssemblies.Add(assembly.FullName);
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(ex, "Unable to set the DLL import resolver.");
                        return false;
                    }
                }

                // Reached when the library is already loaded or was just loaded, and the resolver
                // is in place.
                success = true;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "RegisterLibrary failed to register lib.");
            }
        }

        return success;
    }

    /// <summary>
    /// Resover function for dll imports.
    /// </summary>
    /// <param name="libraryName">The library name.</param>
    /// <param name="assembly">The input assembly.</param>
    /// <param name="searchPath">The search path.</param>
    /// <returns>Native library handle.</returns>
    private IntPtr DllImportResolver(String libraryName, Assembly assembly, DllImportSearchPath? searchPath)
    {
        // The name is the DllImport string as written, so it must match a registered libraryName
        // apart from case. The map is read under the lock that guards its writes.
        lock (_locker)
        {
            if (_libraryMap.TryGetValue(libraryName, out var nativeLibrary))
            {
                return nativeLibrary;
            }
        }

        Logger.Warning($"DllImportResolver could not find {libraryName}.");

        // A zero handle makes the runtime fall back to its default library probing.
        return IntPtr.Zero;
    }
}
