using Autodesk.Revit.DB;

namespace Talvinia.Tools.Route3D.Core;

/// <summary>
/// Local axes at the open end being routed from: forward out of the pipe, right and up across it.
/// </summary>
internal sealed record RoutingFrame(XYZ Origin, XYZ Forward, XYZ Right, XYZ Up);
