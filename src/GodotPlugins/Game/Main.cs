/*
 * A native entry point that Godot's .NET host calls to start managed scripting for this assembly.
 * It routes the Godot API assembly's native imports through a resolver built on the engine library
 * handle, then sets up the native function table. It then writes the managed callbacks back for
 * the engine and registers this assembly's script classes. Any exception stops the remaining
 * steps, is printed to standard error, and returns false to the engine.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using Godot;
using Godot.Bridge;
using Godot.NativeInterop;

namespace GodotPlugins.Game
{
    internal static class Main
    {
        [UnmanagedCallersOnly(EntryPoint = "godotsharp_game_main_init")]
        private static godot_bool InitializeFromGameProject(IntPtr godotDllHandle, IntPtr outManagedCallbacks, IntPtr unmanagedCallbacks, int unmanagedCallbacksSize)
        {
            try
            {
                DllImportResolver onResolveDllImport = new GodotDllImportResolver(godotDllHandle).OnResolveDllImport;

                var coreApiAssembly = typeof(GodotObject).Assembly;

                NativeLibrary.SetDllImportResolver(coreApiAssembly, onResolveDllImport);

                NativeFuncs.Initialize(unmanagedCallbacks, unmanagedCallbacksSize);

                ManagedCallbacks.Create(outManagedCallbacks);

                ScriptManagerBridge.LookupScriptsInAssembly(typeof(Main).Assembly);

                return godot_bool.True;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e);
                return godot_bool.False;
            }
        }
    }
}
