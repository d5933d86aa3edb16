// Stand-in for the Godot engine's native interop and script bridge (GodotSharp). Only the native
// engine calls the entry point that uses these, and none runs here: they exist so that it compiles.
using System.Reflection;
using System.Runtime.InteropServices;

namespace Godot.NativeInterop
{
    public enum godot_bool : byte
    {
        False = 0,
        True = 1,
    }

    /// <summary>
    /// Binds every native import of the core API to the Godot library handle it was given.
    /// </summary>
    public sealed class GodotDllImportResolver(IntPtr godotDllHandle)
    {
        public IntPtr OnResolveDllImport(string libraryName, Assembly assembly, DllImportSearchPath? searchPath) =>
            godotDllHandle;
    }

    public static class NativeFuncs
    {
        public static void Initialize(IntPtr unmanagedCallbacks, int unmanagedCallbacksSize)
        {
        }
    }
}

namespace Godot.Bridge
{
    public static class ManagedCallbacks
    {
        public static void Create(IntPtr outManagedCallbacks)
        {
        }
    }

    public static class ScriptManagerBridge
    {
        public static void LookupScriptsInAssembly(Assembly assembly)
        {
        }
    }
}
