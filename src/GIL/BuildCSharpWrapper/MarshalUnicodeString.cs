using System.Runtime.InteropServices;
using System.Text;

namespace Melviren.GIL.Interop;

public class MarshalUnicodeString : IDisposable
{
    private GCHandle _gcHandle;
    private IntPtr _addrPinnedIntPtr;

    public MarshalUnicodeString()
    {

    }
    public IntPtr GetIntPtrForWrite(string buffer)
    {
            var utf8Encoding = new UTF8Encoding();
            // The trailing '\0' gives native code a C string. The bytes stay pinned until Dispose
            // so the address stays valid during the call.
            var bytes = utf8Encoding.GetBytes(buffer + '\0');
            // Each Get call overwrites the stored handle, so only one Get per instance is freed by
            // Dispose.
            _gcHandle = GCHandle.Alloc(bytes, GCHandleType.Pinned);
            _addrPinnedIntPtr = _gcHandle.AddrOfPinnedObject();
            return _addrPinnedIntPtr;
    }
    /// <summary>
    /// Marshal buffer as pointer for reads. The pointer is allocated in a pinned memory
    /// space so it wont disappear from under you when you make calls to unmanaged code.
    /// </summary>
    /// <returns></returns>
    public IntPtr GetIntPtrForRead()
    {
        IntPtr ptrOut = IntPtr.Zero;
        // Pins a boxed pointer-sized slot starting at zero. Native code writes a string pointer
        // into it, and TransformByteArrayToUTF8 dereferences that slot.
        _gcHandle = GCHandle.Alloc( ptrOut, GCHandleType.Pinned);
        _addrPinnedIntPtr = _gcHandle.AddrOfPinnedObject();
        return _addrPinnedIntPtr;
    }

    /// <summary>
    /// Must be called before Dispose so that we can marshal the results from unmanaged
    /// memory back to managed memory.
    /// </summary>
    public string TransformByteArrayToUTF8()
    {
        return MarshalUtility.PtrToStringUTF8(Marshal.ReadIntPtr(_addrPinnedIntPtr));
    }
    
    /// <summary>
    /// Must be called before Dispose so that we can marshal the results from unmanaged
    /// memory back to managed memory.
    /// </summary>
    public string TransformByteArrayToString()
    {
        return MarshalUtility.PtrToString(Marshal.ReadIntPtr(_addrPinnedIntPtr));
    }

    public void Dispose()
    {
        // Only valid after one of the Get methods has allocated the handle.
        _gcHandle.Free();
    }
}
