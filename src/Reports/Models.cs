using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using DevExpress.XtraReports.UI;

namespace braneTra.Reports.Helper.Models
{
    /// <summary>How one SR report is asked for: its identifier in the viewer session, whether the archived document is
    /// wanted, the company's number and date formats, and the values of the report's @-parameters.</summary>
    public class SrParameters
    {
        public string ReportIdentifier { get; set; }
        public bool IsArchive { get; set; }
        public string NumberFormat { get; set; }
        public string DateFormat { get; set; }
        public Dictionary<string, string> Parameters { get; set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>The query string that SrReportBinder reads back.</summary>
        public string ToQueryString()
        {
            var parts = new List<string> { "reportIdentifier=" + HttpUtility.UrlEncode(ReportIdentifier ?? "") };
            if (IsArchive) parts.Add("isArchive=true");
            parts.AddRange(Parameters.Select(p => HttpUtility.UrlEncode("@" + p.Key) + "=" + HttpUtility.UrlEncode(p.Value ?? "")));
            return string.Join("&", parts);
        }
    }

    public class SrReportViewModel
    {
        public string Module { get; set; }
        public string Name { get; set; }
        public SrParameters Parameters { get; set; }
        public XtraReport Report { get; set; }
    }
}

namespace braneTra.Reports.Helper.Binders
{
    using System.Web.Mvc;
    using braneTra.Reports.Helper.Models;

    /// <summary>Reads SrParameters from the query string and form: reportIdentifier (a new one when missing), isArchive,
    /// and each "@name" value as the report parameter "name".</summary>
    public class SrReportBinder : IModelBinder
    {
        public object BindModel(ControllerContext controllerContext, ModelBindingContext bindingContext)
        {
            var request = controllerContext.HttpContext.Request;
            var result = new SrParameters { ReportIdentifier = request["reportIdentifier"] };
            if (string.IsNullOrWhiteSpace(result.ReportIdentifier)) result.ReportIdentifier = Guid.NewGuid().ToString("N");
            bool archive;
            result.IsArchive = bool.TryParse((request["isArchive"] ?? "").Split(',')[0], out archive) && archive;
            foreach (var collection in new[] { request.QueryString, request.Form })
                foreach (var key in collection.AllKeys.Where(k => k != null && k.StartsWith("@") && k.Length > 1))
                    result.Parameters[key.Substring(1)] = collection[key];
            return result;
        }
    }

    /// <summary>The report identifier of an export request: Id, else reportIdentifier.</summary>
    public class SrReportParamBinder : IModelBinder
    {
        public object BindModel(ControllerContext controllerContext, ModelBindingContext bindingContext)
        {
            var request = controllerContext.HttpContext.Request;
            var id = request[bindingContext.ModelName] ?? controllerContext.RouteData.Values[bindingContext.ModelName] as string;
            return string.IsNullOrEmpty(id) ? request["reportIdentifier"] ?? "" : id;
        }
    }
}
