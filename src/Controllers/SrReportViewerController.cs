/*
 * Serves report pages for a document viewer. Index returns a view model with no report built yet.
 * IndexPartial builds the report from the bound parameters and the company number and date
 * formats. The two export actions rebuild a report from a parameter Id when printing or exporting.
 * When a report log id is given, its status moves from Processing to Completed or Failed. The
 * controller then opens a SignalR connection back to this site, calls RunNextReport on
 * NotificationHub, and waits for that call before the connection closes.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using System.Web.Mvc;
using braneTra.GCE.BusinessLayer;
using Microsoft.AspNet.SignalR.Client;
using System.Net;
using braneTra.Common;
using braneTra.Reports.Helper;
using braneTra.Reports.Helper.Binders;
using braneTra.Reports.Helper.Models;

namespace braneTra.Web.Controllers
{
    public class SrReportViewerController : AsyncController
    {
        #region Private variable(s)

        /// <summary>
        /// Hub proxy of the connection open in RunNextExport, read by the state-change handler.
        /// </summary>
        private IHubProxy _proxy;
        /// <summary>
        /// Task of the RunNextReport call, set by the state-change handler once the connection
        /// reaches Connected.
        /// </summary>
        private Task _nextReport;
        private ISrReportViewerBl SrReportViewer;
        private readonly IExportLogBl _reportLogBl;
        #endregion

        public SrReportViewerController()
        {
            SrReportViewer = new SrReportViewerBl(System.Web.HttpContext.Current);
            _reportLogBl = new ExportLogBl(new GCERepository());
        }


        [ActionName("Index")]
        public async Task<ActionResult> GetReportByName(string module, string name, int reportLogId = 0, [ModelBinder(typeof(SrReportBinder))]SrParameters parameters = null)
        {
            // A reportLogId of 0 means the request is not tied to an export log entry, so no
            // status is written.
            if (reportLogId != 0)
                await _reportLogBl.SetStatus(reportLogId, "Processing");

            var viewModel = await Task.Factory.StartNew(() =>
            {
                var model = new SrReportViewModel();
                model.Module = module;
                model.Name = name;
                model.Parameters = parameters;
                // Archive reports get an "archive-" prefix on their identifier. The export actions
                // look for this prefix again to set IsArchive.
                if (model.Parameters.IsArchive)
                {
                    model.Parameters.ReportIdentifier = "archive-" + model.Parameters.ReportIdentifier;
                }
                SrReportViewer.CheckIsNew(model.Parameters.ReportIdentifier);
                return model;
            });
            return View("Index", viewModel);
        }

        [ActionName("IndexPartial")]
        public async Task<ActionResult> GetReportByNamePartial(string module, string name, int reportLogId = 0, [ModelBinder(typeof(SrReportBinder))]SrParameters parameters = null)
        {
            SrReportViewModel viewModel = null;
            var success = false;
            var errorMsg = "";

            try
            {
                // Every failure in this block, including a null parameters object, is caught below
                // and ends up as errorMsg instead of leaving the action.
                parameters.NumberFormat = await CompanyConfiguration.GetValueAsync<string>("strReportNumberFormat");
                parameters.DateFormat = await CompanyConfiguration.GetValueAsync<string>("strReportDateFormat");
                viewModel = await SrReportViewer.BuildReportAsync(module, name, parameters);

                success = true;
            }
            catch (Exception ex)
            {
                errorMsg = ex.Message;
            }


            // The log status is written before any exception is rethrown, so a failed build is
            // still recorded as Failed with its message.
            if (reportLogId != 0)
            {
                //Set the status of the log
                await _reportLogBl.SetStatus(reportLogId, success ? "Completed" : "Failed", errorMsg);

                //Try to Run the next export SD
                await RunNextExport();
            }

            // The action throws only when no model was built and the error has a message; if the
            // message was empty, the partial view is rendered with a null model.
            if (viewModel == null && !string.IsNullOrEmpty(errorMsg))
            {
                //Throw exception as part of the callback
                throw new Exception(errorMsg);
            }

            return PartialView("IndexPartial", viewModel);
        }

        [ActionName("IndexExport")]
        public async Task<ActionResult> ExportReportByName(string module, string name, [ModelBinder(typeof(SrReportParamBinder))]string Id)
        {
            // DXArgument is missing on plain requests, so it is replaced by an empty string to
            // keep the Contains checks from failing.
            var fDxArgument = HttpContext.Request.Form["DXArgument"] ?? string.Empty;

            var electron = Request.QueryString.AllKeys.Any(a => a == "electronPrint");

            // The report is built only for a print dialog, a save-to-window request or an
            // electronPrint query key; any other request gets 204 No Content.
            if ((fDxArgument.Contains("showPrintDialog:true") || fDxArgument.Contains("saveToWindow")) | electron)
            {
                var parameters = SrReportViewer.GetReportParameters(Id);

                // Matches an identifier that carries the "archive-" prefix added in
                // GetReportByName, e.g. "archive-123".
                if (Id.IndexOf("archive") > -1)
                {
                    parameters.IsArchive = true;
                }

                var viewModel = await SrReportViewer.BuildReportAsync(module, name, parameters);

                var toReturn = DevExpress.Web.Mvc.DocumentViewerExtension.ExportTo(viewModel.Report);

                // The callback to the user is sent only after the export result exists, and only
                // when the parameters carry an identifier.
                if (!string.IsNullOrEmpty(parameters.ReportIdentifier))
                {
                    await SrReportViewer.SendIndexExportCallbackToUser(parameters.ReportIdentifier);
                }

                return toReturn;
            }

            return new HttpStatusCodeResult(HttpStatusCode.NoContent);
        }

        [ActionName("IndexExportOverride")]
        public async Task<ActionResult> ExportReportByNameOverride(string module, string name, [ModelBinder(typeof(SrReportParamBinder))]string Id)
        {
            // Same path as IndexExport but with none of the DXArgument or electron checks: the
            // report is always rebuilt and exported.
            var parameters = SrReportViewer.GetReportParameters(Id);

            if (Id.IndexOf("archive") > -1)
            {
                parameters.IsArchive = true;
            }

            var viewModel = await SrReportViewer.BuildReportAsync(module, name, parameters);
            return DevExpress.Web.Mvc.DocumentViewerExtension.ExportTo(viewModel.Report);
        }

        [ActionName("SrError")]
        public async Task<ActionResult> SrError(string DXCallbackErrorMessage)
        {
            // An empty message shows the full shared error page; any other value, including null,
            // is rendered in the SrError partial.
            if (DXCallbackErrorMessage == "")
            {
                return View("~/Views/Shared/Error.cshtml");
            }

            return PartialView("SrError", DXCallbackErrorMessage);
        }

        [ActionName("CleanupSession")]
        public async Task<ActionResult> CleanupSession(string name)
        {
            SrReportViewer.CleanupSession(name);
            // Completed task, so the action has an await; it adds no work.
            await Task.FromResult(false);
            return View();
        }


        /// <summary>
        /// Called only after a log status has been written. It builds the site's own SignalR URL
        /// and authenticates with the current bearer token.
        /// </summary>
        private async Task RunNextExport()
        {
            var scheme = System.Web.HttpContext.Current.Request.Url.Scheme;
            var authority = System.Web.HttpContext.Current.Request.Url.Authority;
            var path = System.Web.HttpContext.Current.Request.ApplicationPath;
            path = (path == "/") ? string.Empty : path;

            var url = $"{scheme}://{authority}{path}/signalr";

            var authorization = $"Authorization=Bearer {Security.GetAuthorizationToken()}";

            using (var connection = new HubConnection(url, authorization, false))
            {
                try
                {
                    // The proxy must exist before Start, because the StateChanged handler uses it
                    // as soon as the connection becomes Connected.
                    _proxy = connection.CreateHubProxy("NotificationHub");
                    connection.StateChanged += Connection_StateChanged;
                    await connection.Start();
                    // One more Start is tried if the first did not end Connected; there are no
                    // further retries.
                    if (connection.State != ConnectionState.Connected)
                    {
                        await connection.Start();
                    }
                    // The next-report call ends before the connection is disposed.
                    if (_nextReport != null)
                    {
                        await _nextReport;
                    }
                }
                catch (Exception)
                {

                }
                finally
                {
                    // The handler is removed in every case, so a later state change cannot call
                    // the hub through this controller.
                    connection.StateChanged -= Connection_StateChanged;
                }
            }
        }

        private void Connection_StateChanged(StateChange obj)
        {
            if (obj.NewState == ConnectionState.Connected)
            {
                // Starts the hub call without waiting for it; RunNextExport awaits the task it
                // stores.
                _nextReport = _proxy.Invoke("RunNextReport", 0, "Completed", "Yeah!");
            }
        }

        /// <summary>
        /// Both business objects are disposed only on explicit disposal; _proxy and _nextReport
        /// need no cleanup here.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (SrReportViewer != null)
                    SrReportViewer.Dispose();

                if (_reportLogBl != null)
                    _reportLogBl.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
