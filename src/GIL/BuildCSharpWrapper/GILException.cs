/*
 * Builds an exception whose message is the last message text stored in the given native
 * interpolator instance. The text is read through a pinned pointer slot when the exception is
 * constructed.
 */
using System.Runtime.InteropServices;

namespace Melviren.GIL.Interop;

internal class GILException : Exception
{
    private readonly string gilMessage = null;

    [DllImport(GIL.DllWindows, CallingConvention = CallingConvention.Cdecl)]
    private static extern int melviren_gil_interpolator_get_last_message_length(IntPtr interpolator, ref int msgLength);
    
    [DllImport(GIL.DllWindows, CallingConvention = CallingConvention.Cdecl)]
    private static extern void melviren_gil_interpolator_get_last_message(IntPtr interpolator, IntPtr message);

    public GILException(IntPtr gilInstance)
    {
        using var mns = new MarshalUnicodeString();
        // The text is copied into a managed string before mns is disposed, because the pointer
        // slot is only valid while it is pinned.
        melviren_gil_interpolator_get_last_message(gilInstance, mns.GetIntPtrForRead());
        gilMessage = mns.TransformByteArrayToUTF8();
    }

    public override string Message => gilMessage;
}
