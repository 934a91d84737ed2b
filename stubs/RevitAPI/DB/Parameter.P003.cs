// Stand-in for the host's API: a parameter's stored value, for copies.
namespace Autodesk.Revit.DB
{
    public partial class Parameter
    {
        internal object? RawValue => _value;
    }
}
