// Stand-in for the host's API: family types. A type must be activated before instances of it
// are placed; a title block type may carry the box its sheets take as outline.
namespace Autodesk.Revit.DB
{
    public partial class FamilySymbol : ElementType
    {
        private bool _isActive;

        public bool IsActive => _isActive;

        public void Activate()
        {
            if (_isActive) return;
            _isActive = true;
            Journal(() => _isActive = false);
        }
    }
}
