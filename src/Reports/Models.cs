using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using DevExpress.XtraReports.UI;

namespace braneTra.Reports.Helper.Models
{
    // How an SR report is asked for: its viewer identifier, whether the archived document is wanted, the company's formats and the report's @-parameters.
    public class SrParameters
    {
        public string ReportIdentifier { get; set; }
        public bool IsArchive { get; set; }
        public string NumberFormat { get; set; }
        public string DateFormat { get; set; }
        public Dictionary<string, string> Parameters { get; set; } = new(StringComparer.OrdinalIgnoreCase);

        // The query string that SrReportBinder reads back.
        public string ToQueryString() => string.Join("&", new[] { "reportIdentifier=" + HttpUtility.UrlEncode(ReportIdentifier ?? "") }
            .Concat(IsArchive ? ["isArchive=true"] : []).Concat(Parameters.Select(p => HttpUtility.UrlEncode("@" + p.Key) + "=" + HttpUtility.UrlEncode(p.Value ?? ""))));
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
    using braneTra.Reports.Helper.Models;

    // SrParameters from the query string and form: reportIdentifier (a new one when missing), isArchive, and each "@name" value as parameter "name".
    public class SrReportBinder : IModelBinder
    {
        public object BindModel(ControllerContext controllerContext, ModelBindingContext bindingContext)
        {
            var request = controllerContext.HttpContext.Request;
            var result = new SrParameters { ReportIdentifier = request["reportIdentifier"], IsArchive = bool.TryParse((request["isArchive"] ?? "").Split(',')[0], out var archive) && archive };
            if (string.IsNullOrWhiteSpace(result.ReportIdentifier)) result.ReportIdentifier = Guid.NewGuid().ToString("N");
            foreach (var values in new[] { request.QueryString, request.Form })
                foreach (var key in values.AllKeys.Where(k => k?.Length > 1 && k[0] == '@'))
                    result.Parameters[key.Substring(1)] = values[key];
            return result;
        }
    }

    // The report identifier of an export request: Id, else reportIdentifier.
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
