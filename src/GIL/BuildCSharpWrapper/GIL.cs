/*
 * Holds shared settings for the native interpolation library: file names per platform, the
 * resolved load path, the status and algorithm codes, and helpers that classify a returned status
 * code.
 */
namespace Melviren.GIL.Interop;

public class GIL
{

    internal const string DllWindows = "melviren_gil.dll";
    internal const string DllLinux = "melviren_gil.so";
    
    public static string DllName
    {
        get
        {
            if (Environment.OSVersion.Platform == PlatformID.Unix)
            {
                return DllLinux;
            }
            return DllWindows;
        }
    }

    private static string _dllPath = null;

    /// <summary>
    /// Path of the native library, next to this assembly if it is found there
    /// </summary>
    public static string DllPath
    {
        get
        {
            // The path is resolved once and cached. A copy of the library next to the executing
            // assembly is preferred; otherwise the bare file name is left for the platform loader
            // to search.
            if (string.IsNullOrEmpty(_dllPath))
            {
                _dllPath = DllName;
                string curentAssemblyLocation = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
                if (System.IO.File.Exists(System.IO.Path.Combine(curentAssemblyLocation, _dllPath)))
                {
                    _dllPath = System.IO.Path.Combine(curentAssemblyLocation, _dllPath);
                }
            }
            return _dllPath;
        }
    }
    
    /// <summary>
    /// Status for api functions exposed by the native library
    /// </summary>
    public enum Status
    {
        SUCCESS = 0,
        FAILURE = 1,
        WARNING = 2
    };
    
    public enum Algorithm
    {
        None = 0,
        NearestNeighbor = 1,
        Linear = 2,
        RadialBasisMAPDL = 3
    };

    public static bool Succeeded(int status)
    {
        // WARNING counts as success, so a call returning 2 is not treated as an error. A code
        // outside 0 to 2 is neither Succeeded nor Failed.
        return status == (int) Status.SUCCESS || status == (int) Status.WARNING;
    }
    
    public static bool Failed(int status)
    {
        return status == (int) Status.FAILURE;
    }
}
