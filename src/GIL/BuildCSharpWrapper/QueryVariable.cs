/*
 * Holds one named column of query values, copied into its own list at construction.
 */
namespace Melviren.GIL.Interop;

public class QueryVariable
{
    internal QueryVariable(string variableName, IEnumerable<double> data)
    {
        Name = variableName;
        Data = new List<double>(data);
    }

    public string Name { get; private set; }
    public List<double> Data { get; private set; }
}
