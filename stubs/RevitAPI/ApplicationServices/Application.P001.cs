// Stand-in for the host's API: the host's shortest drawable curve, in feet (about 1/32 inch).
namespace Autodesk.Revit.ApplicationServices
{
    public partial class Application
    {
        public double ShortCurveTolerance => 0.00256026455729167;
    }
}
