// Stand-in for the host's API: a document's units: lengths in millimetres unless set otherwise.
namespace Autodesk.Revit.DB
{
    /// <summary>Stand-in: lengths only, in millimetres unless set otherwise.</summary>
    public partial class Units
    {
        private readonly Dictionary<ForgeTypeId, FormatOptions> _options = new Dictionary<ForgeTypeId, FormatOptions>();
        public FormatOptions GetFormatOptions(ForgeTypeId specTypeId) => _options.TryGetValue(specTypeId, out var o) ? o : new FormatOptions(UnitTypeId.Millimeters);
        public void SetFormatOptions(ForgeTypeId specTypeId, FormatOptions options) => _options[specTypeId] = options;
    }
}
