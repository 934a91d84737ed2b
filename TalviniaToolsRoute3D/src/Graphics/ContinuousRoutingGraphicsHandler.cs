/*
 * A single Revit temporary-graphics handler. A click on a compass control passes the document and
 * the control index to ContinuousRoutingController. Any exception is logged and shown in a task
 * dialog rather than thrown back into Revit. The other methods identify this server to Revit's
 * external service framework.
 */
using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExternalService;
using Autodesk.Revit.UI;
using Talvinia.Tools.Route3D.Core;
using Talvinia.Tools.Route3D.Infrastructure;

namespace Talvinia.Tools.Route3D.Graphics
{
    internal sealed class ContinuousRoutingGraphicsHandler : ITemporaryGraphicsHandler
    {
        /// <summary>
        /// This fixed id is what GetServerId reports, so it stays the same across sessions.
        /// </summary>
        private static readonly Guid ServerGuid = new("41088B59-55DA-4905-953C-EB77C586270B");
        public static ContinuousRoutingGraphicsHandler Instance { get; } = new();

        private ContinuousRoutingGraphicsHandler() { }

        public void OnClick(TemporaryGraphicsCommandData data)
        {
            try
            {
                ContinuousRoutingController.Instance.HandleControlClick(data.Document, data.Index);
            }
            catch (Exception ex)
            {
                Log.Write(ex.ToString());
                TaskDialog.Show("Talvinia Tools - 3D Route", "Routing failed.\n\n" + ex.Message);
            }
        }

        public string GetName() => "Talvinia 3D Route Graphics Handler";
        public string GetDescription() => "Handles clicks on the Talvinia 3D Route compass.";
        public string GetVendorId() => "IBRN";
        public ExternalServiceId GetServiceId() => ExternalServices.BuiltInExternalServices.TemporaryGraphicsHandlerService;
        public Guid GetServerId() => ServerGuid;
    }
}
