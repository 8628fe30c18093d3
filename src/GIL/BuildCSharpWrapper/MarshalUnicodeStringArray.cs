/*
 * Pins an array of strings as a native array of pointers for native calls. GetIntPtrForWrite
 * encodes each string as NUL-terminated UTF-8, GetIntPtrForRead prepares empty pinned slots, and
 * the Transform methods copy results back into the caller's string array. The pinned memory stays
 * valid until Dispose, so the returned pointer must not be used after that.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace Melviren.GIL.Interop;

public class MarshalUnicodeStringArray: IDisposable
{
    private IntPtr[] _intPtrArr;
    private GCHandle[] _gcPinnedPtr;
    private GCHandle _pinnedIntPtrArr;
    private readonly string[] _buffer;
    private IntPtr _addrPinnedIntPtrArr;
    /// <summary>
    /// Only the first count entries of the buffer are used, so the buffer needs at least count
    /// elements.
    /// </summary>
    private readonly long _count;

    public MarshalUnicodeStringArray(string[] buffer, long count)
    {
        _buffer = buffer;
        _count = count;
    }

    public IntPtr GetIntPtrForWrite()
    {
        _intPtrArr = new IntPtr[_count];
        _gcPinnedPtr = new GCHandle[_count];
        for (int i = 0; i < _count; ++i)
        {
            var utf8Encoding = new UTF8Encoding();
            // The appended NUL terminates each string for the native side; for example, "ab"
            // becomes the three bytes 61 62 00.
            var bytes = utf8Encoding.GetBytes(_buffer[i] + '\0');
            _gcPinnedPtr[i] = GCHandle.Alloc(bytes, GCHandleType.Pinned);
            _intPtrArr[i] = _gcPinnedPtr[i].AddrOfPinnedObject();
        }
        // The pointer array itself is pinned as well, so the returned address stays valid during
        // the native call.
        _pinnedIntPtrArr = GCHandle.Alloc(_intPtrArr, GCHandleType.Pinned);
        _addrPinnedIntPtrArr = _pinnedIntPtrArr.AddrOfPinnedObject();
        return _addrPinnedIntPtrArr;
    }

    public IntPtr GetIntPtrForRead()
    {
        _intPtrArr = new IntPtr[_count];
        _gcPinnedPtr = new GCHandle[_count];
        for (int i = 0; i < _count; ++i)
        {
            IntPtr ptrout = IntPtr.Zero;
            _gcPinnedPtr[i] = GCHandle.Alloc( ptrout, GCHandleType.Pinned);
            _intPtrArr[i] = _gcPinnedPtr[i].AddrOfPinnedObject();
        }
        _pinnedIntPtrArr = GCHandle.Alloc(_intPtrArr, GCHandleType.Pinned);
        _addrPinnedIntPtrArr = _pinnedIntPtrArr.AddrOfPinnedObject();
        return _addrPinnedIntPtrArr;
    }

    public void TransformByteArrayToUTF8()
    {
        for (int i = 0; i < _count; ++i)
        {
            _buffer[i] = MarshalUtility.PtrToStringUTF8(_intPtrArr[i]);
        }
    }
    
    public void TransformByteArrayToString()
    {
        for (int i = 0; i < _count; ++i)
        {
            _buffer[i] = MarshalUtility.PtrToString(_intPtrArr[i]);
        }
    }

    public void Dispose()
    {
        // Returns early when neither GetIntPtr method was called, since there are then no handles
        // to free.
        if (_gcPinnedPtr == null || _gcPinnedPtr.Length == 0)
            return;
        for (int i = 0; i < _count; ++i)
        {
            _gcPinnedPtr[i].Free();
        }
        _pinnedIntPtrArr.Free();
    }
}
