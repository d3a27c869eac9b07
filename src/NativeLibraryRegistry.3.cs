/*
 * Loads native libraries from a platform subfolder next to the executing assembly and hands their
 * handles to the runtime through a DllImport resolver. RegisterLibrary loads and caches a library
 * once per name, then installs DllImportResolver on the given assembly once per assembly; the
 * resolver answers lookups from that same cache. A single lazily created instance owns both
 * collections, and one lock guards them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;

internal class NativeLibraryRegistry
{
    public static NativeLibraryRegistry Instance => _instance.Value;

    private readonly Object _lock = new();
    
    // Imported libraries defined by their name
    // e.g. `SyriTiaNativeLibrary.dll`.
    private readonly Dictionary<String, IntPtr> _imports = new(StringComparer.InvariantCultureIgnoreCase);
    
    // Imported library assembly names.
    private readonly List<String> _names = new();
    
    /// <summary>
    /// Lazy&lt;T&gt; uses thread-safe creation by default, so concurrent first uses of Instance get
    /// the same object.
    /// </summary>
    private static readonly Lazy<NativeLibraryRegistry> _instance = new(() => new NativeLibraryRegistry());

    private NativeLibraryRegistry()
    {
    }
    
    /// <summary>
    /// Returns true when the library handle is cached and the assembly's resolver is in place,
    /// including when both were done by earlier calls; returns false after logging when the file is
    /// missing, loading fails or the resolver can't be set. The lock is held for the whole call,
    /// file check and load included.
    /// </summary>
    public bool RegisterLibrary(Assembly assembly, String libraryName)
    {
        lock (this._lock)
        {
            try
            {
                if (!this._imports.ContainsKey(libraryName))
                {
                    // Resolve the local library name, assuming its local to this file.
                    var folderPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                    // Windows maps to win/x64 and every other OS to mac/arm64. Example: an
                    // assembly in /app with libraryName Foo.dylib resolves to
                    // /app/mac/arm64/Foo.dylib.
                    var subFolderPath = RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "win/x64" : "mac/arm64";
                    
                    var libraryFilePath = Path.Combine(folderPath!, subFolderPath, libraryName);
                    
                    if (!File.Exists(libraryFilePath))
                    {
                        Log.Error("Can't register event tracing library. Library file: " + libraryFilePath + " is not found.");
                        return false;
                    }

                    try
                    {
                        // The handle is stored only after a successful load, so a failed load
                        // leaves no entry and a later call tries again.
                        this._imports[libraryName] = NativeLibrary.Load(libraryFilePath);
                    }
                    catch (Exception ex)
                    {
                        Log.Error(ex, "Can't load event tracing library." + libraryFilePath + " is not found.");
                        return false;
                    }
                }

                // There is a chance that this function is called multiple times with the same library to be registered.
                // It is ok, for now we just want to skip attempt to register same library multiple times.
                if (this._names.Contains(assembly.FullName, StringComparer.OrdinalIgnoreCase))
                {
                    return true;
                }

                try
                {
                    // The runtime accepts one resolver per assembly and throws
                    // InvalidOperationException on a second SetDllImportResolver, so the assembly
                    // is recorded only after this call succeeds.
                    NativeLibrary.SetDllImportResolver(assembly, this.DllImportResolver);
                    this._names.Add(assembly.FullName);
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Failed to update DLL import resolver.");
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Unknown exception occurred.");
            }

            return false;
        }
    }

    /// <summary>
    /// Matches the requested name against cached handles case-insensitively; returning IntPtr.Zero
    /// lets the runtime fall back to its default library probing.
    /// </summary>
    private IntPtr DllImportResolver(String libraryName, Assembly assembly, DllImportSearchPath? searchPath)
    {
        lock (this._lock)
        {
            if (this._imports.TryGetValue(libraryName, out var imported))
            {
                return imported;
            }
        }

        Log.Warning("Failed to resolve imported library '" + libraryName + "'.");
        return IntPtr.Zero;
    }
}
