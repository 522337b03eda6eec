/*
 * Loads the AMD ADLX driver library at runtime, initializes it, and calls its interfaces by
 * reading method pointers out of each native object's method table. It then either prints a JSON
 * status of each GPU's tuning presets or applies one preset or a factory reset to a chosen GPU.
 * Main dispatches on the arguments, and WriteStatus and Apply each run Initialize, fetch the
 * tuning service and the GPU list, and do their work. Each then releases its interfaces and calls
 * Shutdown in a finally block. The library handle, system pointer and terminate delegate are
 * static state shared by these steps. Every outcome, failures included, is written to standard
 * output as one JSON line.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

// Native helper that talks to amdadlx64.dll through its published C ABI.
// A rejected tuning request is returned as an error.

internal static class ElneRexAmdTuning
{
    /// <summary>
    /// Every native call result is compared against this value, and any other value counts as
    /// failure.
    /// </summary>
    private const int AdlxOk = 0;
    /// <summary>
    /// A GPU type query returning this value marks a discrete card, and only such GPUs are offered
    /// for tuning.
    /// </summary>
    private const int GpuTypeDiscrete = 2;

    /// <summary>
    /// The driver library is resolved by name at runtime rather than through a static import, so a
    /// missing driver becomes a catchable exception.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr LoadLibrary(string name);

    [DllImport("kernel32.dll", CharSet = CharSet.Ansi, SetLastError = true)]
    private static extern IntPtr GetProcAddress(IntPtr handle, string name);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool FreeLibrary(IntPtr handle);

    /// <summary>
    /// The three library exports are bound as cdecl, while the interface methods below are bound as
    /// stdcall. Each delegate's signature must match the native slot it is bound to, because
    /// Marshal binds function pointers without checking them.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int QueryFullVersionDelegate(out ulong version);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int InitializeDelegate(ulong version, out IntPtr system);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int TerminateDelegate();

    /// <summary>
    /// Interface method delegates take the object pointer as their first argument, which is how the
    /// native method receives its instance.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int MethodOutPointer(IntPtr self, out IntPtr value);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int MethodOutInt(IntPtr self, out int value);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int MethodOutByte(IntPtr self, out byte value);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate uint MethodSize(IntPtr self);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int MethodAtGpu(IntPtr self, uint index, out IntPtr value);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int MethodQueryInterface(
        IntPtr self,
        [MarshalAs(UnmanagedType.LPWStr)] string id,
        out IntPtr value);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int MethodNoArgs(IntPtr self);

    // The tuning service answers for one GPU at a time, so its methods take the GPU first.
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int MethodGpu(IntPtr self, IntPtr gpu);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int MethodGpuOutByte(IntPtr self, IntPtr gpu, out byte value);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int MethodGpuOutPointer(IntPtr self, IntPtr gpu, out IntPtr value);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int MethodRelease(IntPtr self);

    /// <summary>
    /// Owns one GPU interface reference plus the data read from it during discovery. Dispose clears
    /// the pointer after releasing it, so a second Dispose passes zero and Release returns at once.
    /// </summary>
    private sealed class Gpu : IDisposable
    {
        internal IntPtr Pointer;
        internal int Index;
        internal string Name;
        internal bool Discrete;

        public void Dispose()
        {
            Release(Pointer);
            Pointer = IntPtr.Zero;
        }
    }

    /// <summary>
    /// The first pointer-sized field of a native object points to its method table, and the wanted
    /// method sits at index times pointer size in that table. For example, slot 7 in a 64-bit
    /// process is read at byte offset 56. A null object or a null table entry throws rather than
    /// calling through zero.
    /// </summary>
    private static T Slot<T>(IntPtr instance, int index) where T : class
    {
        if (instance == IntPtr.Zero)
        {
            throw new InvalidOperationException("AMD driver returned an invalid tuning interface.");
        }

        IntPtr table = Marshal.ReadIntPtr(instance);
        IntPtr method = Marshal.ReadIntPtr(table, index * IntPtr.Size);
        if (method == IntPtr.Zero)
        {
            throw new InvalidOperationException("AMD driver does not expose the requested tuning operation.");
        }
        return Marshal.GetDelegateForFunctionPointer<T>(method);
    }

    /// <summary>
    /// Turns a nonzero result into an exception naming the operation and the raw code, which Main
    /// then reports as JSON.
    /// </summary>
    private static void Require(int result, string operation)
    {
        if (result != AdlxOk)
        {
            throw new InvalidOperationException(operation + " was not accepted by the AMD driver (ADLX result " + result + ").");
        }
    }

    /// <summary>
    /// A failed call reads as false rather than throwing, so an unsupported query looks like "not
    /// available". Slot still throws for a null object or a null table entry.
    /// </summary>
    private static bool Flag(IntPtr instance, int slot)
    {
        byte value;
        return Slot<MethodOutByte>(instance, slot)(instance, out value) == AdlxOk && value != 0;
    }

    private static bool Flag(IntPtr instance, int slot, IntPtr gpu)
    {
        byte value;
        // The same rule as above, for a tuning-service flag of the given GPU.
        return Slot<MethodGpuOutByte>(instance, slot)(instance, gpu, out value) == AdlxOk && value != 0;
    }

    /// <summary>
    /// Falls back to the generic name on a failed call, a null pointer or a null conversion, so
    /// naming a GPU does not throw for those cases.
    /// </summary>
    private static string Text(IntPtr instance, int slot)
    {
        IntPtr pointer;
        if (Slot<MethodOutPointer>(instance, slot)(instance, out pointer) != AdlxOk || pointer == IntPtr.Zero)
        {
            return "AMD GPU";
        }
        return Marshal.PtrToStringAnsi(pointer) ?? "AMD GPU";
    }

    /// <summary>
    /// Slot 1 is used as the release method. Zero pointers are skipped, so cleanup paths can pass
    /// pointers that were never filled.
    /// </summary>
    private static void Release(IntPtr instance)
    {
        if (instance == IntPtr.Zero)
        {
            return;
        }
        try
        {
            Slot<MethodRelease>(instance, 1)(instance);
        }
        catch
        {
            // Releasing an invalid pointer during cleanup must not hide the original outcome.
        }
    }

    /// <summary>
    /// Initialize sets these fields and Shutdown clears all three together, so a later Initialize
    /// starts from a clean state.
    /// </summary>
    private static IntPtr module = IntPtr.Zero;
    private static IntPtr system = IntPtr.Zero;
    private static TerminateDelegate terminate;

    /// <summary>
    /// Returns null instead of throwing when an export is missing, which lets Initialize report all
    /// missing exports with one message.
    /// </summary>
    private static T Export<T>(string name) where T : class
    {
        IntPtr address = GetProcAddress(module, name);
        if (address == IntPtr.Zero)
        {
            return null;
        }
        return Marshal.GetDelegateForFunctionPointer<T>(address);
    }

    /// <summary>
    /// Loads the library, binds the three exports, and queries the driver's full version. It then
    /// passes that version to initialization, which writes the system interface pointer into the
    /// shared field.
    /// </summary>
    private static void Initialize()
    {
        module = LoadLibrary("amdadlx64.dll");
        if (module == IntPtr.Zero)
        {
            throw new InvalidOperationException("AMD ADLX is unavailable. Install the current AMD Software driver for a supported AMD desktop GPU.");
        }

        QueryFullVersionDelegate fullVersion = Export<QueryFullVersionDelegate>("ADLXQueryFullVersion");
        InitializeDelegate initialize = Export<InitializeDelegate>("ADLXInitialize");
        terminate = Export<TerminateDelegate>("ADLXTerminate");
        if (fullVersion == null || initialize == null || terminate == null)
        {
            throw new InvalidOperationException("The installed AMD driver does not expose a compatible ADLX interface.");
        }

        // Initialization is requested for exactly the version the driver itself reports.
        ulong version;
        Require(fullVersion(out version), "AMD driver version query");
        Require(initialize(version, out system), "AMD tuning initialization");
    }

    /// <summary>
    /// Terminates the library before unloading it. The shared fields are cleared even if
    /// termination throws, so no stale pointer or delegate carries over into a later session.
    /// </summary>
    private static void Shutdown()
    {
        try
        {
            if (terminate != null)
            {
                terminate();
            }
        }
        catch
        {
            // Process cleanup is best-effort after every COM reference has been released.
        }
        system = IntPtr.Zero;
        terminate = null;
        if (module != IntPtr.Zero)
        {
            FreeLibrary(module);
        }
        module = IntPtr.Zero;
    }

    /// <summary>
    /// Gets the GPU list from the system interface, reads its size and fetches each entry by
    /// position. Entries whose fetch fails or returns null are skipped, so Index keeps the list
    /// position and may have gaps. The list is released in finally, but the GPU pointers it handed
    /// out are kept and owned by the returned Gpu objects.
    /// </summary>
    private static List<Gpu> GetGpus(IntPtr tuning)
    {
        IntPtr list = IntPtr.Zero;
        try
        {
            Require(Slot<MethodOutPointer>(system, 1)(system, out list), "AMD GPU discovery");
            uint size = Slot<MethodSize>(list, 3)(list);
            // The cap of 16 matches the 0 to 15 index range that Apply accepts.
            if (size > 16)
            {
                size = 16;
            }

            List<Gpu> gpus = new List<Gpu>();
            for (uint i = 0; i < size; i++)
            {
                IntPtr pointer;
                if (Slot<MethodAtGpu>(list, 12)(list, i, out pointer) != AdlxOk || pointer == IntPtr.Zero)
                {
                    continue;
                }
                int type;
                // A failed type query marks the GPU as not discrete instead of dropping it, so the
                // GPU still appears in the status output.
                bool discrete = Slot<MethodOutInt>(pointer, 5)(pointer, out type) == AdlxOk && type == GpuTypeDiscrete;
                gpus.Add(new Gpu {
                    Pointer = pointer,
                    Index = (int)i,
                    Name = Text(pointer, 7),
                    Discrete = discrete
                });
            }
            return gpus;
        }
        finally
        {
            Release(list);
        }
    }

    /// <summary>
    /// The caller owns the returned tuning service reference and must release it.
    /// </summary>
    private static IntPtr GetTuning()
    {
        IntPtr value;
        Require(Slot<MethodOutPointer>(system, 8)(system, out value), "AMD tuning service discovery");
        return value;
    }

    /// <summary>
    /// Queries an interface by its identifier string through slot 2. The caller owns the returned
    /// reference.
    /// </summary>
    private static IntPtr Query(IntPtr source, string interfaceId)
    {
        IntPtr value;
        Require(Slot<MethodQueryInterface>(source, 2)(source, interfaceId, out value), "AMD " + interfaceId + " discovery");
        return value;
    }

    /// <summary>
    /// The intermediate services object is released in finally, so only the preset reference
    /// reaches the caller. That release happens even when Query throws.
    /// </summary>
    private static IntPtr GetPreset(IntPtr tuning, IntPtr gpu)
    {
        IntPtr services = IntPtr.Zero;
        try
        {
            Require(Slot<MethodGpuOutPointer>(tuning, 13)(tuning, gpu, out services), "AMD preset tuning discovery");
            return Query(services, "IADLXGPUPresetTuning");
        }
        finally
        {
            Release(services);
        }
    }

    /// <summary>
    /// Backslashes are escaped first, because otherwise the backslashes added by the later escapes
    /// would be doubled. For example, a"b becomes "a\"b", and a null becomes "".
    /// </summary>
    private static string Json(string text)
    {
        return "\"" + (text ?? "")
            .Replace("\\", "\\\\")
            .Replace("\"", "\\\"")
            .Replace("\r", "\\r")
            .Replace("\n", "\\n") + "\"";
    }

    /// <summary>
    /// Preset support is checked only for discrete GPUs, and only then are the two preset flags and
    /// the factory flag read. Any GPU without a preset surface is reported with all of these as
    /// false.
    /// </summary>
    private static void WriteStatus()
    {
        Initialize();
        IntPtr tuning = IntPtr.Zero;
        List<Gpu> gpus = new List<Gpu>();
        try
        {
            tuning = GetTuning();
            gpus = GetGpus(tuning);
            List<string> rows = new List<string>();
            foreach (Gpu gpu in gpus)
            {
                // Because of short-circuit evaluation, the tuning service flag is never queried
                // for a non-discrete GPU.
                bool presetInterface = gpu.Discrete && Flag(tuning, 7, gpu.Pointer);
                bool turbo = false, rage = false, factory = false;
                IntPtr preset = IntPtr.Zero;
                try
                {
                    if (presetInterface)
                    {
                        preset = GetPreset(tuning, gpu.Pointer);
                        turbo = Flag(preset, 6);
                        rage = Flag(preset, 7);
                        factory = Flag(tuning, 4, gpu.Pointer);
                    }
                }
                catch
                {
                    // A GPU can remain visible while the installed driver does not expose a preset surface for it.
                    presetInterface = false;
                    turbo = false;
                    rage = false;
                }
                finally
                {
                    // The preset reference is dropped whether reading the flags succeeded or
                    // threw.
                    Release(preset);
                }
                rows.Add("{\"index\":" + gpu.Index + ",\"name\":" + Json(gpu.Name) + ",\"discrete\":" + (gpu.Discrete ? "true" : "false") + ",\"turbo\":" + (turbo ? "true" : "false") + ",\"rage\":" + (rage ? "true" : "false") + ",\"atFactory\":" + (factory ? "true" : "false") + "}");
            }
            // Overall support is found by searching the finished JSON rows for a true turbo or
            // rage value. A GPU whose only true value is atFactory does not count.
            bool supported = rows.Exists(delegate(string item) {
                return item.Contains("\"turbo\":true") || item.Contains("\"rage\":true");
            });
            Console.WriteLine("{\"provider\":\"AMD ADLX\",\"supported\":" + (supported ? "true" : "false") + ",\"gpus\":[" + string.Join(",", rows.ToArray()) + "],\"message\":" + Json(supported ? "AMD driver-reported tuning controls are available." : "No supported AMD desktop tuning preset was reported by this driver.") + "}");
        }
        finally
        {
            // GPU references and the tuning service are released before Shutdown, so every
            // interface is gone before the library terminates and unloads.
            foreach (Gpu gpu in gpus)
            {
                gpu.Dispose();
            }
            Release(tuning);
            Shutdown();
        }
    }

    /// <summary>
    /// All arguments are validated before the library is loaded, so bad input never reaches the
    /// driver. The confirmation must match the exact string, and the index must be in 0 to 15.
    /// </summary>
    private static void Apply(string action, int gpuIndex, string confirmation)
    {
        if (confirmation != "ELNEREX-AMD-APPLY")
        {
            throw new InvalidOperationException("Explicit confirmation is required for AMD tuning.");
        }
        if (gpuIndex < 0 || gpuIndex > 15)
        {
            throw new InvalidOperationException("Invalid AMD GPU selection.");
        }
        if (action != "turbo" && action != "rage" && action != "reset")
        {
            throw new InvalidOperationException("Unsupported AMD tuning action.");
        }

        Initialize();
        IntPtr tuning = IntPtr.Zero;
        List<Gpu> gpus = new List<Gpu>();
        IntPtr preset = IntPtr.Zero;
        try
        {
            tuning = GetTuning();
            gpus = GetGpus(tuning);
            // Matches on the discovery position stored in Index, not on the position in the
            // returned list, since skipped entries leave gaps.
            Gpu selected = gpus.Find(delegate(Gpu item) { return item.Index == gpuIndex; });
            if (selected == null || !selected.Discrete)
            {
                throw new InvalidOperationException("AMD tuning is available only for a driver-reported supported discrete GPU.");
            }

            // Reset calls slot 5 of the tuning service for the GPU directly, so it needs neither a
            // preset interface nor a support check.
            if (action == "reset")
            {
                Require(Slot<MethodGpu>(tuning, 5)(tuning, selected.Pointer), "AMD factory reset");
            }
            else
            {
                if (!Flag(tuning, 7, selected.Pointer))
                {
                    throw new InvalidOperationException("The AMD driver does not support tuning presets for this GPU.");
                }
                preset = GetPreset(tuning, selected.Pointer);
                // Turbo and rage share one path, and each maps to its own support slot and apply
                // slot. For example, rage uses support slot 7 and apply slot 17.
                int supportSlot = action == "turbo" ? 6 : 7;
                int methodSlot = action == "turbo" ? 16 : 17;
                if (!Flag(preset, supportSlot))
                {
                    throw new InvalidOperationException("The AMD driver does not support the requested " + action + " preset for this GPU.");
                }
                Require(Slot<MethodNoArgs>(preset, methodSlot)(preset), "AMD " + action + " preset");
            }
            Console.WriteLine("{\"ok\":true,\"action\":" + Json(action) + ",\"gpu\":" + Json(selected.Name) + ",\"message\":" + Json(action == "reset" ? "AMD tuning was reset to the driver factory defaults." : "AMD " + action + " preset was applied by the driver.") + "}");
        }
        finally
        {
            // For a reset, preset is still zero here, which Release ignores.
            Release(preset);
            foreach (Gpu gpu in gpus)
            {
                gpu.Dispose();
            }
            Release(tuning);
            Shutdown();
        }
    }

    /// <summary>
    /// Only "status" alone, or "apply" followed by three more arguments, is accepted. int.Parse
    /// throws on a non-numeric index, and that exception is caught below like any other.
    /// </summary>
    public static int Main(string[] args)
    {
        try
        {
            if (args.Length == 1 && args[0] == "status")
            {
                WriteStatus();
                return 0;
            }
            if (args.Length == 4 && args[0] == "apply")
            {
                Apply(args[1], int.Parse(args[2]), args[3]);
                return 0;
            }
            throw new InvalidOperationException("Usage: status | apply <turbo|rage|reset> <gpu-index> <confirmation>");
        }
        catch (Exception exception)
        {
            // Usage errors, bad input and driver rejections all end up as one JSON line with ok
            // set to false and exit code 1.
            Console.WriteLine("{\"ok\":false,\"message\":" + Json(exception.Message) + "}");
            return 1;
        }
    }
}
