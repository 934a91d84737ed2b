// Stand-in for the host's API: the built-in parameters values the parts use. Values run up from
// int.MinValue so that they stay negative and unique; add new ones as NAME, on a line of their own.
namespace Autodesk.Revit.DB
{
    public enum BuiltInParameter
    {
        INVALID = -1,
        ALL_MODEL_MARK = int.MinValue,
        BASEPOINT_ANGLETON_PARAM,
        BASEPOINT_EASTWEST_PARAM,
        BASEPOINT_ELEVATION_PARAM,
        BASEPOINT_NORTHSOUTH_PARAM,
        ELEM_PARTITION_PARAM,
        PHASE_CREATED,
        RBS_CABLETRAY_HEIGHT_PARAM,
        RBS_CABLETRAY_WIDTH_PARAM,
        RBS_CONDUIT_DIAMETER_PARAM,
        RBS_CONDUIT_OUTER_DIAMETER,
        RBS_CURVE_DIAMETER_PARAM,
        RBS_CURVE_HEIGHT_PARAM,
        RBS_CURVE_WIDTH_PARAM,
        RBS_DUCT_SYSTEM_TYPE_PARAM,
        RBS_PIPE_DIAMETER_PARAM,
        RBS_PIPE_OUTER_DIAMETER,
        RBS_PIPING_SYSTEM_TYPE_PARAM,
        TEXT_BORDER_OFFSET,
        VIEWER_SHEET_NUMBER,
        VIEWER_VOLUME_OF_INTEREST_CROP,
        VIEW_DESCRIPTION,
        VIEW_NAME,
        VIEW_PHASE,
        VIEW_PHASE_FILTER,
        VIEW_SCALE,
        PROJECT_NAME,
    }
}
