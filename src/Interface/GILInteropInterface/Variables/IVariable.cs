/*
 * Declares what each variable exposes: a read-only name and settable, list-like data.
 */
namespace Melviren.GIL.Interop
{
    interface IVariable
    {
        string Name { get; }
        VariableData Data { get; set; }
    }
}
