/*
 * Loads native libraries and looks up their symbols. On Unix it calls libdl's dlopen, dlsym,
 * dlclose and dlerror; elsewhere it calls kernel32, and each method repeats the platform check.
 * GeneralInterpolationLibrary's import resolver uses LoadLibrary to load the interpolation library
 * from GIL.DllPath.
 */
using System.Runtime.InteropServices;

namespace Melviren.GIL.Interop;

public static class PInvokeUtility
{
    /// <summary>
    /// Asks dlopen to resolve every undefined symbol at load time, so a missing symbol fails the
    /// load instead of a later call.
    /// </summary>
    private const int RTLD_NOW = 2; // for dlopen's flags 
    
    public static IntPtr LoadLibrary(string lpFilename)
    {
        if (Environment.OSVersion.Platform == PlatformID.Unix)
        {
            // Calling dlerror first clears any earlier error, so a following GetLastError reports
            // only this call's failure.
            LinuxPInvokeMethods.dlerror();
            return LinuxPInvokeMethods.dlopen(lpFilename, RTLD_NOW);
        }
        return Kernel32PInvokeMethods.LoadLibrary(lpFilename);
    }
    
    public static void FreeLibrary(IntPtr hModule)
    {
        if (Environment.OSVersion.Platform == PlatformID.Unix)
        {
            LinuxPInvokeMethods.dlclose(hModule);
            return;
        }
        Kernel32PInvokeMethods.FreeLibrary(hModule);
    }
    
    public static IntPtr GetProcAddress(IntPtr hModule, string lpProcName)
    {
        if (Environment.OSVersion.Platform == PlatformID.Unix)
        {
            LinuxPInvokeMethods.dlerror();
            return LinuxPInvokeMethods.dlsym(hModule, lpProcName);
        }
        return Kernel32PInvokeMethods.GetProcAddress(hModule, lpProcName);
    }

    public static string GetLastError()
    {
        if (Environment.OSVersion.Platform == PlatformID.Unix)
        {
            IntPtr errPtr = LinuxPInvokeMethods.dlerror();
            // dlerror returns null when no error is pending, and PtrToStringAnsi then returns
            // null. Reading the error also clears it.
            return Marshal.PtrToStringAnsi(errPtr);
        }
        // This relies on the kernel32 imports setting SetLastError, so the runtime keeps the Win32
        // error code from the last of them.
        return "Last Error code: " + Marshal.GetLastWin32Error();
    }

    static class Kernel32PInvokeMethods
    {
        [DllImport("kernel32.dll", EntryPoint = "LoadLibrary", SetLastError = true, CharSet = CharSet.Unicode)]
        internal static extern IntPtr LoadLibrary(string lpFileName);

        [DllImport("kernel32.dll", EntryPoint = "FreeLibrary", SetLastError = true)]
        internal static extern bool FreeLibrary(IntPtr hModule);
        
        [DllImport("kernel32.dll", EntryPoint = "GetProcAddress", ExactSpelling = true, CharSet = CharSet.Ansi, SetLastError = true)]    
        internal static extern IntPtr GetProcAddress(IntPtr hModule, string procName);
    }
    
    static class LinuxPInvokeMethods
    {
        [DllImport("libdl.so.2", EntryPoint="dlopen")]
        internal static extern IntPtr dlopen(
            string fileName,
            int flags
        );
        
        [DllImport("libdl.so.2", EntryPoint="dlsym")]
        internal static extern IntPtr dlsym(
            IntPtr handle,
            string symbol
        );
        
        [DllImport("libdl.so.2", EntryPoint="dlclose")]
        internal static extern int dlclose(
            IntPtr handle
        );
        
        [DllImport("libdl.so.2", EntryPoint="dlerror")]
        internal static extern IntPtr dlerror();
    }
}
