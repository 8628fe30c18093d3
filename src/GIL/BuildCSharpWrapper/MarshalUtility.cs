using System.Runtime.InteropServices;
using System.Text;

namespace Melviren.GIL.Interop;

public static class MarshalUtility
{
    /// <summary>
    /// Converts an unmanaged pointer to a null terminated string buffer with UTF encoding to a .NET string.
    /// </summary>
    /// <param name="utf8Encoding">IntPtr pointer to Byte encoded in UTF8.</param>
    /// <returns>Value of type string</returns>
    public static string PtrToStringUTF8(IntPtr utf8Encoding)
    {
        int len = 0;
        while (utf8Encoding != IntPtr.Zero && Marshal.ReadByte(utf8Encoding, len) != 0) ++len;
        if (len == 0)
        {
            return string.Empty;
        }

        var buffer = new byte[len];

        Marshal.Copy(utf8Encoding, buffer, 0, buffer.Length);

        return Encoding.UTF8.GetString(buffer);
    }

    public static string PtrToString(IntPtr stringPtr)
    {
        // PtrToStringAuto reads UTF-16 on Windows and UTF-8 on Unix.
        return Marshal.PtrToStringAuto(stringPtr);
    }
}
