/*
 * Wraps one dependent column of a native interpolator instance. The constructor takes its column
 * index from the native dependent data dimensions, writes the name through that index, and wraps
 * the column in a VariableData seeded with one double.MaxValue. Name is not cached here; every get
 * and set goes to the native side through a MarshalUnicodeString. Range and Default are plain
 * managed properties and are not sent to the native library.
 */
using System.Runtime.InteropServices;

namespace Melviren.GIL.Interop;

public class DependentVariable : IVariable
{
    private readonly IntPtr _gilInstance;

    private VariableData _variableData;
    
    internal DependentVariable(IntPtr gilInstance, string name)
    {
        _gilInstance = gilInstance;
        // The column index is the variable count the native side reports before this variable
        // exists, so with two dependent columns already present this one gets index 2. It is set
        // before Name, which depends on it.
        int numVars = 0, numPoints = 0;
        melviren_gil_interpolator_get_dependent_data_dim(_gilInstance, ref numVars, ref numPoints);
        _columnIdx = numVars;
        Name = name;
        _variableData = new VariableData(_gilInstance, this);

        Data = new[] { double.MaxValue };
    }

    public string Name 
    {   
        get
        {
            using var mns = new MarshalUnicodeString();
            // The native call writes a string pointer into the pinned slot. The string is decoded
            // before the using scope frees that slot.
            melviren_gil_interpolator_get_dependent_name(_gilInstance, _columnIdx, mns.GetIntPtrForRead());
            return mns.TransformByteArrayToUTF8();
        } 
        set
        {
            using var mns = new MarshalUnicodeString();
            melviren_gil_interpolator_set_dependent_name(_gilInstance, _columnIdx, mns.GetIntPtrForWrite(value));
        }
    }

    public VariableData Data
    {
        get => _variableData;
        set
        {
            _variableData.Clear();
            _variableData.InsertRange(0, value);
        }
    }
    
    public Tuple<double, double> Range { get; set; }
    
    public double Default { get; set; }
    
    [DllImport(GIL.DllWindows, CallingConvention = CallingConvention.Cdecl)]
    private static extern void melviren_gil_interpolator_set_dependent_name(IntPtr interpolator, int colIndex, IntPtr names);

    [DllImport(GIL.DllWindows, CallingConvention = CallingConvention.Cdecl)]
    private static extern int melviren_gil_interpolator_get_dependent_name(IntPtr interpolator, int colIndex, IntPtr name);
    
    [DllImport(GIL.DllWindows, CallingConvention = CallingConvention.Cdecl)]
    private static extern int melviren_gil_interpolator_get_dependent_data_dim(IntPtr interpolator_, ref int num_vars_, ref int num_points_);
    
    private int _columnIdx = -1;
}
