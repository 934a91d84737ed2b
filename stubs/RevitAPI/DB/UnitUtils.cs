// Stand-in for the host's API: converting values between the model's internal units (feet for
// lengths) and a display unit.
namespace Autodesk.Revit.DB
{
    public static partial class UnitUtils
    {
        public static double ConvertToInternalUnits(double value, ForgeTypeId unitTypeId) => value / PerFoot(unitTypeId);
        public static double ConvertFromInternalUnits(double value, ForgeTypeId unitTypeId) => value * PerFoot(unitTypeId);

        private static double PerFoot(ForgeTypeId unit)
        {
            if (unit.Equals(UnitTypeId.Millimeters)) return 304.8;
            if (unit.Equals(UnitTypeId.Centimeters)) return 30.48;
            if (unit.Equals(UnitTypeId.Meters)) return 0.3048;
            if (unit.Equals(UnitTypeId.Inches) || unit.Equals(UnitTypeId.FractionalInches)) return 12;
            if (unit.Equals(UnitTypeId.Feet) || unit.Equals(UnitTypeId.FeetFractionalInches)) return 1;
            // Units other than these throw here; Revit's UnitUtils converts every unit valid for
            // the value's spec.
            throw new Autodesk.Revit.Exceptions.ArgumentException("The stand-in does not convert " + unit.TypeId + ".");
        }
    }
}
