/*
 * Names the routing moves. The controller handles Undo and Stop as actions rather than directions.
 */
namespace Talvinia.Tools.Route3D.Core;

internal enum RoutingDirection { Forward, Left, Right, Up, Down, Custom, Undo, Stop }
