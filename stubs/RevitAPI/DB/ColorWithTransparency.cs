// Stand-in for the host's API: a colour with transparency (what a graphics server draws in).
namespace Autodesk.Revit.DB
{
    public partial class ColorWithTransparency
    {
        public ColorWithTransparency(uint red, uint green, uint blue, uint transparency)
        {
            Red = red; Green = green; Blue = blue; Transparency = transparency;
        }

        public uint Red { get; }
        public uint Green { get; }
        public uint Blue { get; }
        public uint Transparency { get; }
    }
}
