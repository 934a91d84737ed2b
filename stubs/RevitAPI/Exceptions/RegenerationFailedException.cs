// Stand-in for the host's API: thrown when the model cannot regenerate.
namespace Autodesk.Revit.Exceptions
{
    public class RegenerationFailedException : ApplicationException
    {
        public RegenerationFailedException(string message) : base(message) { }
    }
}
