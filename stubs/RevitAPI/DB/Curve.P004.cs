// Stand-in for the host's API: a curve's derivatives at a parameter (lines only: the tangent is
// the line from start to end, the second derivative zero).
namespace Autodesk.Revit.DB
{
    public abstract partial class Curve
    {
        public Transform ComputeDerivatives(double parameter, bool normalized)
        {
            var tangent = GetEndPoint(1) - GetEndPoint(0);
            return new Transform(Transform.Identity)
            {
                Origin = Evaluate(parameter, normalized),
                BasisX = normalized ? tangent : tangent.Normalize(),
                BasisY = XYZ.Zero,
                BasisZ = XYZ.Zero
            };
        }
    }
}
