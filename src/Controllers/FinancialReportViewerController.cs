/*
 * Serves a financial report viewer in ASP.NET MVC: it builds reports with DevExpress XtraReports,
 * caches the generated pages in Session under keys that start with the caller's guid, and saves
 * archive records of what was shown. Index and ViewerPartial load the page and its viewer, and
 * both go through GetReport. GetReport either builds the report fresh, reloads a stored archive,
 * or replays the cached pages. The first build for a guid stores the serialized pages and, except
 * for a plain recalculation, saves an automatic archive; later calls with the same guid reuse that
 * cache instead of rebuilding. ExportReportViewerPartial and GetCreateArchive read the Session
 * entries that GetReport left behind, so a report must first be viewed under the same guid.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using System.Reflection;
using DevExpress.XtraPrinting;
using DevExpress.XtraPrintingLinks;
using DevExpress.XtraReports.UI;
using braneTra.FinancialReportDesigner.Datasource;
using System.Drawing.Printing;
using Ionic.Zip;
using System.Data.Entity;
using System.Net.Http;
using System.Net.Http.Headers;
using braneTra.Common;
using braneTra.FinancialReportDesigner.Model;



namespace braneTra.Web.Controllers
{
    /// <summary>
    /// Has no fields of its own; state between requests lives only in Session, keyed by the guid
    /// sent with each request, so viewers with different guids never share cache entries.
    /// </summary>
    public class FinancialReportViewerController : Controller
    {
        /// <summary>
        /// Copies the query values into a ReportModel for the viewer page without building the
        /// report; the error flag and message arrive here when ViewerPartial redirects after a
        /// failure.
        /// </summary>
        public ActionResult Index(int _reportid, string _type, string _asofdate, int _userid, string _token, string _guid,bool _isError=false,string _error="",int? _archiveid = null,string _process = "", string _param = "")
        {
    
            var entity = new Functions();

            

            var model = new ReportModel(); 
            model.reportid = _reportid;
            model.reporttype = _type;
            model.userid = _userid;
            model.token = _token;
            model.guid = _guid;
            model.asofdate = _asofdate;

         
            model.ErrorMessage = _error;
            model.IsError = _isError;
            model.process = _process;
            model.extraparam = _param;

            // For a recalculation the incoming _reportid is an archive id. The archive supplies
            // the real report id, the creation time and the as-of date, and the incoming id is
            // kept as archiveid, which ViewerPartial expects as _archiveid for this type.
            if (_type== "Recalculate")
            {
                // The token is set before the archive lookup, the same order GetReport uses.
                braneTra.FinancialReportDesigner.RequestHeaders.Set("Authorization", _token);

                var archive = entity.GetArchive(_reportid,"");
                model.reportid = archive.intReportId;
                model.archiveid = _reportid;
                // GetValueOrDefault turns a missing date into DateTime.MinValue instead of
                // failing, and both dates are sent on as strings in the current culture's format.
                model.created = archive.dtmDateCreated.GetValueOrDefault().ToString();
                model.asofdate = archive.dtmAsOfDate.GetValueOrDefault().ToString();
            }

             
                    return View(model);
          
        }

        /// <summary>
        /// Builds the report for the viewer callback through GetReport and returns the partial
        /// view; any failure inside the try becomes a redirect back to Index carrying the error
        /// text.
        /// </summary>
        public ActionResult ViewerPartial(int _reportid, string _type, string _asofdate, int _userid, string _token, string _guid, string _created="",int? _archiveid = null, bool _isError = false, string _process ="",string _param = "")
        {

            var model = new ReportModel();

            var entity = new Functions();

            // _param arrives as a numeric id and is swapped for the hierarchy parameter string it
            // names; the literal text undefined is treated like no value. A non-numeric value
            // makes Convert.ToInt32 throw before the try, so it does not become a redirect.
            if (_param !="" && string.IsNullOrWhiteSpace(_param) == false && _param != "undefined")
            {
                _param = entity.RetrieveHierarchyParam(Convert.ToInt32(_param));
            }

            // A request already flagged as an error throws at once, outside the try, so it
            // propagates instead of redirecting to Index again.
            if (_isError == true)
            {
                throw new Exception();
            }
            try
            {
               
                // GetReport's Recalculate branch looks the archive up by this id, so the archive
                // id replaces the report id; a missing _archiveid becomes 0.
                if (_type == "Recalculate")
                {
                    _reportid =  (_archiveid ?? 0);
                }

                model.Report = GetReport(_reportid, _type, _userid, _token, _guid, false, _process, _asofdate,_param, _archiveid);


                model.ErrorMessage = "";
                return PartialView("ViewerPartial", model);
            }
            catch (Exception ex)
            {
                // A new ReportModel never sets Report, so this leaves Report null.
                model.Report = new ReportModel().Report;
                model.IsError = true;

                // Archived hierarchy levels get a fixed message instead of the exception text.
                if (_type.Contains("HierarchyLevelArchive"))
                {
                    model.ErrorMessage = "The report is already modified kindly generate new hierarchy.";
                }
                else
                {
                    model.ErrorMessage = ex.Message;
                }

                // The redirect passes _param in its converted form, the hierarchy string rather
                // than the id.
                return RedirectToAction("Index", new { _reportid, _type, _asofdate, _userid, _token, _guid, _isError = true, _error = model.ErrorMessage, _process = _process,_param = _param });
                
            }

          
        }

        /// <summary>
        /// Answers the viewer's export requests. The DXArgument form field names the format, and
        /// the format is found by substring match. A group export without the print dialog becomes
        /// a zip with one file per member report. Single reports get custom handling for csv, xlsx
        /// and xls, and every other format falls back to the viewer's own export.
        /// </summary>
        public ActionResult ExportReportViewerPartial(int _reportid, string _type, int _userid, string _token, string _guid,string _created = "",string _param = "")
        {

            // Both branches below call methods on st, so a request without a DXArgument field
            // throws.
            string st = System.Web.HttpContext.Current.Request.Form["DXArgument"];

            var entity = new Functions();

            // Requests containing showPrintDialog:true skip the zip, so printing a group goes
            // through the viewer export of the combined report.
            if (_type == "Group" && !st.Contains("showPrintDialog:true"))
            {
                // ctr numbers the zip entries from 1.
                int ctr = 1;
                var zip = new ZipFile();



                // GetReport stored this list when it built the group under this guid. Each entry's
                // intReportDetailId is also the key suffix of that member's cached XtraReport.
                var ReportDetailID = (List<Functions.tblFRReportFields>)Session[_guid + "ReportID"];


                foreach (var item in ReportDetailID)
                {

                    System.IO.MemoryStream ms = new System.IO.MemoryStream();
                    // With a Group type and an existing session cache, GetReport returns the
                    // cached member report instead of rebuilding it.
                    var report = GetReport(item.intReportDetailId, _type, _userid, _token, _guid, true);
                    var filename = "";

                    // Example: counter 2, report name Assets and segment group 10:20 give
                    // 2_Assets_1020 before the extension. The counter keeps names unique and in
                    // order, and colons are removed from the entry name.
                    filename = ctr + "_" + item.strReportName + "_" + item.strSegmentGroup;
                    filename = filename.Replace(":", "");



                    // The checks run in a fixed order, and xlsx must be tested before xls because
                    // any xlsx argument also contains xls.
                    if (st.ToLower().Contains("pdf"))
                    {
                        // The PDF options object belongs to the report, so the document metadata
                        // set here applies to the ExportToPdf that follows.
                        DevExpress.XtraPrinting.PdfExportOptions pdfExportOptions = report.ExportOptions.Pdf;
                        pdfExportOptions.DocumentOptions.Author = "braneTra @ Financial Report Designer";
                        pdfExportOptions.DocumentOptions.Subject = "Financial Report Group";
                        pdfExportOptions.DocumentOptions.Title = "Financial Report Designer";
                        report.ExportToPdf(ms);
                        // Each stream is rewound after export so its zip entry is read from the
                        // start.
                        ms.Seek(0, System.IO.SeekOrigin.Begin);
                        zip.AddEntry(filename + ".pdf", ms);
                    }
                    else if (st.ToLower().Contains("xlsx"))
                    {

                        report.ExportToXlsx(ms);

                        ms.Seek(0, System.IO.SeekOrigin.Begin);
                        zip.AddEntry(filename + ".xlsx", ms);
                    }
                    else if (st.ToLower().Contains("xls"))
                    {

                        report.ExportToXls(ms);

                        ms.Seek(0, System.IO.SeekOrigin.Begin);
                        zip.AddEntry(filename + ".xls", ms);
                    }
                    else if (st.ToLower().Contains("png"))
                    {
                        report.ExportOptions.Image.Format = ImageFormat.Png;
                        report.ExportToImage(ms);

                        ms.Seek(0, System.IO.SeekOrigin.Begin);
                        zip.AddEntry(filename + ".png", ms);
                    }
                    else if (st.ToLower().Contains("txt"))
                    {
                        DevExpress.XtraPrinting.TextExportOptions textExportOptions = report.ExportOptions.Text;
                        // Text export uses UTF-16 and the current culture's list separator, so the
                        // column separator depends on the server culture, for example a comma in
                        // en-US and a semicolon in many European cultures.
                        textExportOptions.Encoding = System.Text.Encoding.Unicode;
                        textExportOptions.Separator = System.Globalization.CultureInfo.CurrentCulture.TextInfo.ListSeparator;
                        report.ExportToText(ms);

                        ms.Seek(0, System.IO.SeekOrigin.Begin);
                        zip.AddEntry(filename + ".txt", ms);
                    }
                    else if (st.ToLower().Contains("rtf"))
                    {
                        report.ExportToRtf(ms);
                        ms.Seek(0, System.IO.SeekOrigin.Begin);
                        zip.AddEntry(filename + ".rtf", ms);

                    }
                    else if (st.ToLower().Contains("mht"))
                    {
                        report.ExportToMht(ms);

                        ms.Seek(0, System.IO.SeekOrigin.Begin);
                        zip.AddEntry(filename + ".mht", ms);
                    }
                    else if (st.ToLower().Contains("html"))
                    {
                        report.ExportToHtml(ms);

                        ms.Seek(0, System.IO.SeekOrigin.Begin);
                        zip.AddEntry(filename + ".html", ms);
                    }
                    else if (st.ToLower().Contains("csv"))
                    {
                        // For CSV the header and footer bands are hidden and empty columns are
                        // skipped, so the file holds only detail rows.
                        report.ExportOptions.Csv.SkipEmptyColumns = true;
                        report.Bands[BandKind.ReportHeader].Visible = false;
                        report.Bands[BandKind.ReportFooter].Visible = false;

                        // Labels are named lbl_1 up to lbl_N, with N taken from the detail band's
                        // direct control count. FindControl also searches nested controls, and
                        // names that are not found are skipped.
                        int f = report.Bands[BandKind.Detail].Controls.Count;
                        for (int i = 1; i <= f; i++)
                        {

                            var label = report.Bands[BandKind.Detail].FindControl("lbl_" + i.ToString(), true);
                            if (label != null)
                            {
                                // Turns formatted amounts into plain numbers: (1,234.50) becomes
                                // -1234.50 and 5,000 becomes 5000.
                                label.Text = label.Text.Replace(",", "").Replace(")", "").Replace("(", "-");
                            }
                        }

                        // The document is generated again so the export reflects the hidden bands
                        // and the rewritten labels.
                        report.CreateDocument();

                        report.ExportToCsv(ms);

                        ms.Seek(0, System.IO.SeekOrigin.Begin);
                        zip.AddEntry(filename + ".csv", ms);
                    }

                    ctr += 1;
                }



                // The zip is written to a new stream only after all entries have been added.
                var stream = new System.IO.MemoryStream();

                //Save the zip file inside the MemoryStream object
                zip.Save(stream);

                //Set the position back to zero for reading
                stream.Position = 0;


                // The zip is named after the first entry's group name, so an empty list fails here
                // on index 0.
                return File(stream, "application/zip", ReportDetailID[0].strGroupName + ".zip");
            }
            else
            {
                // Substring order matters here too: csv first, then xlsx, then xls.
                if (st.ToLower().Contains("csv"))
                {
                    try
                    {
                       
                        System.IO.MemoryStream outMemoryStream = new System.IO.MemoryStream();
                        // The csv type with _export true makes GetReport return the XtraReport
                        // cached under this report id, which is null when nothing was stored under
                        // that key.
                        var report = GetReport(_reportid, "csv", _userid, _token, _guid, true);

                        // When no usable cached report exists, the archive blob for this id is
                        // loaded as a report layout instead.
                        if (report == null || report.Bands[BandKind.ReportHeader] == null)
                        {
                            var stream = new System.IO.MemoryStream(entity.GetArchive(_reportid, "").blbReport);
                            report = new XtraReport();
                            report.LoadLayout(stream);
                        }


                        // TextExportMode.Text exports the displayed text of cells, so the
                        // rewritten label strings are what reach the file.
                        report.ExportOptions.Csv.TextExportMode = DevExpress.XtraPrinting.TextExportMode.Text;
                        report.ExportOptions.Csv.SkipEmptyColumns = true;

                        // A report that still has no report header band after the fallback goes to
                        // the viewer's generic export instead.
                        if (report.Bands[BandKind.ReportHeader] != null)
                        {
                            report.Bands[BandKind.ReportHeader].Visible = false;
                            report.Bands[BandKind.ReportFooter].Visible = false;
                            int f = report.Bands[BandKind.Detail].Controls.Count;
                            for (int i = 1; i <= f; i++)
                            {

                                var label = report.Bands[BandKind.Detail].FindControl("lbl_" + i.ToString(), true);
                                if (label != null)
                                {
                                    label.Text = label.Text.Replace(",","").Replace(")","").Replace("(","-");
                                }
                            }

                            report.CreateDocument();


                            report.ExportToCsv(outMemoryStream);

                            outMemoryStream.Seek(0, System.IO.SeekOrigin.Begin);
                            return File(outMemoryStream, "application/csv", report.DisplayName + ".csv");
                        }
                        // GetReport is called here without _export, so it replays the cached
                        // pages, and ReportViewerExtension.ExportTo exports them using the
                        // arguments of the current request.
                        return DevExpress.Web.Mvc.ReportViewerExtension.ExportTo(GetReport(_reportid, _type, _userid, _token, _guid));

                    }
                    catch
                    {
                        // Any failure in the custom path falls back to the same generic export.
                        return DevExpress.Web.Mvc.ReportViewerExtension.ExportTo(GetReport(_reportid, _type, _userid, _token, _guid));
                    }


                }
                else if (st.ToLower().Contains("xlsx"))
                {
                    try
                    {
                        System.IO.MemoryStream outMemoryStream = new System.IO.MemoryStream();
                        var report = GetReport(_reportid, "xlsx", _userid, _token, _guid, true);

                        if (report == null || report.Bands[BandKind.ReportHeader] == null)
                        {
                            var stream = new System.IO.MemoryStream(entity.GetArchive(_reportid, "").blbReport);
                            report = new XtraReport();
                            report.LoadLayout(stream);
                        }
                        // The xlsx path rewrites the labels as the csv path does, but keeps the
                        // header and footer bands visible.
                        if (report.Bands[BandKind.ReportHeader] != null)
                        {
                           
                            int f = report.Bands[BandKind.Detail].Controls.Count;

                            for (int i = 1; i <= f; i++)
                            {

                                var label = report.Bands[BandKind.Detail].FindControl("lbl_" + i.ToString(), true);
                                if (label != null)
                                {
                                    label.Text = label.Text.Replace(",", "").Replace(")", "").Replace("(", "-");
                                }
                            }

                            report.CreateDocument();
                            report.ExportToXlsx(outMemoryStream);
                            
                            outMemoryStream.Seek(0, System.IO.SeekOrigin.Begin);
                            return File(outMemoryStream, "application/xlsx", report.DisplayName + ".xlsx");
                        }
                        return DevExpress.Web.Mvc.ReportViewerExtension.ExportTo(GetReport(_reportid, _type, _userid, _token, _guid));

                    }
                    catch
                    {
                        return DevExpress.Web.Mvc.ReportViewerExtension.ExportTo(GetReport(_reportid, _type, _userid, _token, _guid));
                    }
                }
                else if (st.ToLower().Contains("xls"))
                {
                    try
                    {
                        System.IO.MemoryStream outMemoryStream = new System.IO.MemoryStream();
                        var report = GetReport(_reportid, "xls", _userid, _token, _guid, true);

                        if (report == null || report.Bands[BandKind.ReportHeader] == null)
                        {
                            var stream = new System.IO.MemoryStream(entity.GetArchive(_reportid, "").blbReport);
                            report = new XtraReport();
                            report.LoadLayout(stream);
                        }


                        // Same label rewrite as xlsx, exported in the older binary Excel format.
                        if (report.Bands[BandKind.ReportHeader] != null)
                        {
                            int f = report.Bands[BandKind.Detail].Controls.Count;
                            for (int i = 1; i <= f; i++)
                            {

                                var label = report.Bands[BandKind.Detail].FindControl("lbl_" + i.ToString(), true);
                                if (label != null)
                                {
                                    label.Text = label.Text.Replace(",", "").Replace(")", "").Replace("(", "-");
                                }
                            }

                            report.CreateDocument();

                            report.ExportToXls(outMemoryStream);

                            outMemoryStream.Seek(0, System.IO.SeekOrigin.Begin);
                            return File(outMemoryStream, "application/xls", report.DisplayName + ".xls");
                        }
                        return DevExpress.Web.Mvc.ReportViewerExtension.ExportTo(GetReport(_reportid, _type, _userid, _token, _guid));
                    }
                    catch
                    {
                        return DevExpress.Web.Mvc.ReportViewerExtension.ExportTo(GetReport(_reportid, _type, _userid, _token, _guid));
                    }
                }
                else 
                {
                    // Other formats for single reports, such as pdf, images or rtf, go straight to
                    // the viewer export.
                    return DevExpress.Web.Mvc.ReportViewerExtension.ExportTo(GetReport(_reportid, _type, _userid, _token, _guid));
                }
            }
        }

        /// <summary>
        /// Loads a stored archive into this guid's session cache through GetReport's Archive branch
        /// and reports the outcome as plain text, OK or FAILED followed by the message; _type is
        /// not read.
        /// </summary>
        public ActionResult GetArchive(int _reportid, string _type, int _userid, string _token, string _guid)
        {
            try
            {
                
                GetReport(_reportid, "Archive", _userid, _token, _guid);

                return Content("OK");


            }
            catch (Exception ex)
            {
                return Content("FAILED " + ex.Message);
            }
        }

        /// <summary>
        /// Saves the report currently cached for this guid as a Manual archive through GetReport's
        /// CreateArchive branch, and returns OK or FAILED with the message.
        /// </summary>
        public ActionResult GetCreateArchive(int _reportid, string _type, int _userid, string _token, string _guid)
        {
            try
            {

                GetReport(_reportid, "CreateArchive", _userid, _token, _guid);

                using (System.IO.MemoryStream outMemoryStream = new System.IO.MemoryStream())
                {

                }

                return Content("OK");

            }
            catch (Exception ex)
            {
                return Content("FAILED " + ex.Message);
            }
        }

        #region Load Report
        /// <summary>
        /// Central loader shared by all actions. When Session holds no ReportCache for the guid and
        /// the type is not an archive type, it builds each listed report through Datasource.Build
        /// and FRCore, caches the results and saves an automatic archive. Archive types load stored
        /// blobs instead. Any other call replays the cached pages, or for some exports returns the
        /// cached XtraReport object. _type works as a small encoded command: its prefix chooses the
        /// branch and the text after the prefix carries ids.
        /// </summary>
        private XtraReport GetReport(int _reportid, string _type, int _userid, string _token, string _guid, bool _export = false, string _process = "", string _asofdate = "", string _param = "", int? _archiveid = null)
        {
           
            // new_report is the value returned. For groups it collects every member's pages;
            // otherwise it is replaced by the built report.
            XtraReport new_report = new XtraReport();
            XtraReport report = new XtraReport();

            // Authorization is set from the caller's token before any data access below.
            braneTra.FinancialReportDesigner.RequestHeaders.Set("Authorization", _token);

            var entity = new Functions();

            // Historical and hierarchy archive types never rebuild, even when the cache is empty.
            if (Session[_guid + "ReportCache"] == null && _type != "Archive" && _type != "Historical" && _type.Contains("HierarchyLevelArchive") == false)
            {

                // ContinuousPageNumbering keeps page numbers running across the pages appended
                // from group members, and the empty document is generated before those pages are
                // added.
                new_report.ExportOptions.Xlsx.TextExportMode = TextExportMode.Value;
                new_report.PrintingSystem.ContinuousPageNumbering = true;
                new_report.CreateDocument();


                 List<Functions.tblFRReportFields> ReportDetailIDs = new List<Functions.tblFRReportFields>();

                // The detail id is encoded in the type text. Example: DrillDown42,
                // DrillDownPrintEach42 and HierarchyLevelDrillDown_42 all give 42; any other
                // leftover text makes Convert.ToInt32 throw.
                if (_type.Contains("DrillDown"))
                {
                   

                    Functions.tblFRReportFields f = new Functions.tblFRReportFields(); 
                    f.intReportId = _reportid;
                    if (_type.Contains("HierarchyLevelDrillDown_"))
                    {
                        f.intReportDetailId = Convert.ToInt32(_type.Replace("HierarchyLevelDrillDown_", ""));

                    }
                    else
                    {
                        f.intReportDetailId = Convert.ToInt32(_type.Replace("DrillDownPrintEach", "").Replace("DrillDown", ""));
                    }
                    // _asofdate must parse as a date in the server culture, or Convert.ToDateTime
                    // throws.
                    f.dtmAsOfDate = Convert.ToDateTime(_asofdate);
                    ReportDetailIDs.Add(f);

                    // Once the id is taken, the type is reduced to its bare name, except that a
                    // hierarchy drill-down keeps its full text because later steps read ids from
                    // it.
                    if (_type.Contains("DrillDownPrintEach"))
                    {
                        _type = "DrillDownPrintEach";
                    }else if (_type.Contains("HierarchyLevelDrillDown_"))
                    {
                        // A hierarchy level drill-down keeps its type.
                    }
                    else
                    {
                        _type = "DrillDown";
                    }

                    // A process such as Group7 sets segment code 7 on the entry already in the
                    // list; a bare Group sets none.
                    if(_process.Contains("Group") && _process.Replace("Group", "") !="")
                    {
                        f.intSegmentCode = Convert.ToInt32(_process.Replace("Group", ""));
                    }
                    

                }
                else if (_type == "Group")
                {
                    // A group expands to one entry per member report.
                    ReportDetailIDs = entity.GetRecordReportGroup(_reportid);
                }
                else if (_type == "Recalculate")
                {
                    // Here _reportid is an archive id, so the report id and the dates come from
                    // that archive.
                    Functions.tblFRReportFields f = new Functions.tblFRReportFields();
                    var archive = entity.GetArchive(_reportid,"");
                    f.intReportId = archive.intReportId;
                    f.dtmAsOfDate = archive.dtmAsOfDate;
                    f.dtmDateCreated = archive.dtmDateCreated;
                    _type = "Recalculate";

                    var rsearch = entity.GetRecordReport(archive.intReportId).ToList();

                    if (rsearch.Count > 0)
                    {
                        // If the archived report is a group, the whole group is rebuilt and the
                        // type becomes GroupRecalculate. That text still contains Group, so the
                        // group caching path runs, but it no longer equals Recalculate, so an
                        // automatic archive is saved later.
                        if (rsearch.ToList()[0].strReportType == "Group")
                        {
                            ReportDetailIDs = entity.GetRecordReportGroup(archive.intReportId);
                            _type = "GroupRecalculate";
                        }
                        else
                        {
                            ReportDetailIDs.Add(f);
                        }
                    }
                    else
                    {
                        ReportDetailIDs.Add(f);
                    }
                    

                }
                else
                {
                    Functions.tblFRReportFields f = new Functions.tblFRReportFields();
                    f.intReportId = _reportid;
                    f.dtmAsOfDate = Convert.ToDateTime(_asofdate);
                    ReportDetailIDs.Add(f);
                }

                foreach (var ReportDetailID in ReportDetailIDs)
                {

                    // Any Group-prefixed process, such as Group7, is reduced to Group before it is
                    // passed to Build.
                    if (_process.Contains("Group"))
                    {
                        _process = "Group";
                    }
                    report = new XtraReport();



                    var datasource = new Datasource();
                    // FRCore is assigned to XtraReport variables below, so it is itself a report,
                    // and BuildLayout fills it.
                    var core = new braneTra.FinancialReportDesigner.Core.FRCore();
                    
                    ReportSetup ReportComponents = new ReportSetup();


                    // Hierarchy drill-downs are built with the plain DrillDown type, while _type
                    // keeps the hierarchy text for archiving.
                    if (_type.Contains("HierarchyLevelDrillDown_"))
                    {
                        ReportComponents = datasource.Build(ReportDetailID.intReportId, "DrillDown", ReportDetailID, _process, _param);
                    }
                    else
                    {
                        ReportComponents = datasource.Build(ReportDetailID.intReportId, _type, ReportDetailID, _process, _param);
                    }



                        core.BuildLayout(ReportComponents, _param);
                    core.PaperKind = PaperKind.Custom;
                    new_report.PaperKind = PaperKind.Custom;

                    int width;
                    // Orientation, margins and report name always come from the first component,
                    // and spaces are removed from the orientation before it is compared. Width has
                    // a floor of 1100 in landscape and 850 in portrait, and the page width adds
                    // the left and right margins. For example, a total column width of 1300 with
                    // margins 40 and 60 gives 1400, while a total of 900 gives 1100 + 100 = 1200.
                    if (ReportComponents.IReportComponent[0].strOrientation.Replace(" ", "") == "Landscape")
                    {
                        core.PrintingSystem.PageSettings.Landscape = true;
                        width = ReportComponents.TotalColumnWidth;
                        if (width <= 1100)
                        {
                            width = 1100;
                        }

                        // Only landscape sets the page height; portrait keeps the height already
                        // on the report.
                        core.PageHeight = 850;


                        core.PrintingSystem.PageSettings.PaperKind = PaperKind.Custom;
                        // Margins are doubles converted with Convert.ToInt32, which rounds half to
                        // even, so 2.5 becomes 2.
                        core.Margins = new Margins(Convert.ToInt32(ReportComponents.IReportComponent[0].dblMarginLeft), Convert.ToInt32(ReportComponents.IReportComponent[0].dblMarginRight), Convert.ToInt32(ReportComponents.IReportComponent[0].dblMarginTop), Convert.ToInt32(ReportComponents.IReportComponent[0].dblMarginBottom));
                        core.PageWidth = width + Convert.ToInt32(ReportComponents.IReportComponent[0].dblMarginLeft + ReportComponents.IReportComponent[0].dblMarginRight);
                    }
                    else
                    {
                        core.PrintingSystem.PageSettings.Landscape = false;

                        width = ReportComponents.TotalColumnWidth;
                        if (width <= 850)
                        {
                            width = 850;
                        }


                        core.PrintingSystem.PageSettings.PaperKind = PaperKind.Custom;
                        core.Margins = new Margins(Convert.ToInt32(ReportComponents.IReportComponent[0].dblMarginLeft), Convert.ToInt32(ReportComponents.IReportComponent[0].dblMarginRight), Convert.ToInt32(ReportComponents.IReportComponent[0].dblMarginTop), Convert.ToInt32(ReportComponents.IReportComponent[0].dblMarginBottom));
                        core.PageWidth = width + Convert.ToInt32(ReportComponents.IReportComponent[0].dblMarginLeft + ReportComponents.IReportComponent[0].dblMarginRight);
                    }





                    // report now refers to the built FRCore, and its margins are set again before
                    // the document is generated.
                    report = core;

                    report.Margins = new Margins(Convert.ToInt32(ReportComponents.IReportComponent[0].dblMarginLeft), Convert.ToInt32(ReportComponents.IReportComponent[0].dblMarginRight), Convert.ToInt32(ReportComponents.IReportComponent[0].dblMarginTop), Convert.ToInt32(ReportComponents.IReportComponent[0].dblMarginBottom));
                    report.CreateDocument();

                    // Group types, including GroupRecalculate, append this member's pages to the
                    // combined report. They cache the member both as serialized pages and as an
                    // object, keyed by intReportDetailId; the zip export reads the object key.
                    if (_type.Contains("Group"))
                    {
                        new_report.Pages.AddRange(report.Pages);

                        using (MemoryStream outMemoryStream = new MemoryStream())
                        {
                            // SaveIndependentPages serializes the generated pages so that
                            // LoadVirtualDocument can load them back without a rebuild.
                            DevExpress.XtraPrinting.InternalAccess.PrintingSystemAccessor.SaveIndependentPages(report.PrintingSystem, outMemoryStream);
                            this.Session[_guid + "ReportCache" + ReportDetailID.intReportDetailId] = outMemoryStream.ToArray();
                            this.Session[_guid + "XtraReportCache" + ReportDetailID.intReportDetailId] = report;
                        }
                    }
                    else
                    {
                        // A single report becomes the returned report itself and is cached under
                        // its intReportId, the key that the single-report exports read.
                        new_report = core;
                        // DisplayName becomes the export file name: the report name, then the
                        // current short date and time with slashes, colons, spaces and AM/PM
                        // removed.
                        new_report.DisplayName = ReportComponents.IReportComponent[0].strReportName + " " + DateTime.Now.ToShortDateString().Replace("/", "") + DateTime.Now.ToShortTimeString().Replace(":", "").Replace(" ", "").Replace("AM", "").Replace("PM", "");
                        new_report.CreateDocument();
                        this.Session[_guid + "XtraReportCache" + ReportDetailID.intReportId] = new_report;
                    }
                    var auditlog = new braneTra.FinancialReportDesigner.BusinessLayer.Common.Functions();
                    // Each built component closes its audit log entry with EndProcess.
                    auditlog.updateAuditLog(ReportComponents.AuditLogId, "EndProcess", 0, "");


                }
                // This list is what the group zip export iterates over.
                this.Session[_guid + "ReportID"] = ReportDetailIDs;
            }
            else //Archive
            {
                // Archive looks the archive up by report id. If the blob is not a serialized page
                // set, it is read as a report layout and returned at once, which skips the caching
                // and archiving below.
                if (_type == "Archive")
                {

                    var archive = entity.GetArchive(_reportid, "");

                    try
                    {
                        DevExpress.XtraPrinting.InternalAccess.PrintingSystemAccessor.LoadVirtualDocument(new_report.PrintingSystem, new MemoryStream(archive.blbReport));
                        this.Session[_guid + "ReportCache"] = archive.blbReport;
                    }
                    catch (Exception e)
                    {
                        MemoryStream ms = new MemoryStream(archive.blbReport);
                        new_report.LoadLayout(ms); 
                        this.Session[_guid + "ReportCache"] = archive.blbReport;
                        return new_report;

                    }
                }
                else if (_type.Contains("HierarchyLevelArchive"))
                {
                    // After its prefix the type holds a comma list whose last item is the archive
                    // id; for example HierarchyLevelArchive_5,8,31 gives 31.
                    var item = _type.Replace("HierarchyLevelArchive_", "").Replace("HierarchyLevelArchiveDrill_", "").Split(',');

                    var archiveid = Convert.ToInt32( item[item.Length - 1]);
                    var archive = entity.GetArchive(_reportid, _type, archiveid);

                    try
                    {
                        DevExpress.XtraPrinting.InternalAccess.PrintingSystemAccessor.LoadVirtualDocument(new_report.PrintingSystem, new MemoryStream(archive.blbReport));
                        this.Session[_guid + "ReportCache"] = archive.blbReport;
                    }
                    catch (Exception e)
                    {
                        MemoryStream ms = new MemoryStream(archive.blbReport);
                        new_report.LoadLayout(ms);
                        this.Session[_guid + "ReportCache"] = archive.blbReport;
                        return new_report;
                    }
                }
                else if (_type == "CreateArchive")
                {
                    // Depends on a ReportCache already stored for this guid by an earlier view.
                    var cache = (byte[])this.Session[_guid + "ReportCache"];
                    var search = entity.GetRecordReport(_reportid).FirstOrDefault();

                    tblFRArchive archive = new tblFRArchive();
                    archive.intReportId = _reportid;
                    archive.blbReport = cache;
                    archive.strReportName = search.strReportName;
                    archive.strDescription = search.strDescription;
                    // An empty _asofdate falls back to the report's own as-of date.
                    archive.dtmAsOfDate =  _asofdate == "" ? search.dtmAsOfDate : Convert.ToDateTime(_asofdate);
                    archive.strGUID = _guid;
                    archive.intEntityId = _userid;
                    archive.dtmDateCreated = DateTime.Now;
                    archive.strType = "Manual";

                    entity.AddArchive(archive);

                    DevExpress.XtraPrinting.InternalAccess.PrintingSystemAccessor.LoadVirtualDocument(new_report.PrintingSystem, new MemoryStream(cache));
                }



            }

            // Runs whenever no ReportCache exists yet, which is the case right after a fresh
            // build, because the group path cached only per-member entries. The combined pages
            // become the guid's ReportCache, which later calls replay.
            if (Session[_guid + "ReportCache"] == null && _type != "Archive")
            {
                using (MemoryStream outMemoryStream = new MemoryStream())
                {
                    DevExpress.XtraPrinting.InternalAccess.PrintingSystemAccessor.SaveIndependentPages(new_report.PrintingSystem, outMemoryStream);
                    this.Session[_guid + "ReportCache"] = outMemoryStream.ToArray();

                }

                // A plain recalculation is not archived again; every other fresh build saves an
                // Auto archive.
                if (_type != "Recalculate")
                {

                    byte[] reportcache = GetBuffer(new_report);
                    if (_type.Contains("Group"))
                    {
                        reportcache = (byte[])this.Session[_guid + "ReportCache"];
                    }
                    var search = entity.GetRecordReport(_reportid).FirstOrDefault();
                    reportcache = (byte[])this.Session[_guid + "ReportCache"];
                    // The archive copies the name, description and row and column ids from the
                    // report record; search is null when the report id has no record, and these
                    // reads then throw.
                    tblFRArchive archive = new tblFRArchive();
                    archive.intReportId = _reportid;
                    archive.blbReport = reportcache;
                    archive.strReportName = search.strReportName;
                    archive.strDescription = search.strDescription;
                    archive.dtmAsOfDate = _asofdate == "" ? search.dtmAsOfDate : Convert.ToDateTime(_asofdate);
                    archive.strGUID = _guid;
                    archive.intEntityId = _userid;
                    archive.dtmDateCreated = DateTime.Now;
                    archive.strType = "Auto";
                    archive.strStatus = "Active";
                    archive.intRowId = search.intRowId;
                    archive.intColumnId = search.intColumnId;

                    if (_type.Contains("DrillDown"))
                    {
                        archive.ysnDrilldown = true;
                    }

                    // For groups, _type takes the process text from here on, so the hierarchy
                    // checks below test the process. Other reports record the concurrency ids of
                    // their row and column definitions.
                    if (_type.Contains("Group"))
                    {
                        _type = _process;
                    }
                    else
                    {
                        archive.intRowConcurrencyId = entity.GetRecordRow(search.intRowId.GetValueOrDefault()).FirstOrDefault().intConcurrencyId;
                        archive.intColumnConcurrencyId = entity.GetRecordColumn(search.intColumnId.GetValueOrDefault()).FirstOrDefault().intConcurrencyId;
                    }

                    // For hierarchy types the selected level is decoded from the comma list after
                    // the prefix; a drill-down reads that list from _process instead of _type.
                    if (_type.Contains("Hierarchy"))
                    {

                        string selecteditemhierarchy = "";
                        if (_type.Contains("HierarchyLevelDrillDown_"))
                        {
                            selecteditemhierarchy = _process.Replace("HierarchyLevelDrillDown_", "").Replace("HierarchyLevelSegment_", "");
                        }
                        else
                        {
                            selecteditemhierarchy = _type.Replace("HierarchyLevel_", "").Replace("HierarchyLevelConsolidated_", "").Replace("HierarchyLevelSummary_", "").Replace("HierarchyLevelSummaryTotal_", "");
                        }
                        

                        // Segment example: HierarchyLevelSegment_12,North gives hierarchy id 12
                        // and the filter text [Location] = 'North'. A drill-down also finds its
                        // source archive from the second item.
                        if (_type.Contains("HierarchyLevelSegment_"))
                        {
                            selecteditemhierarchy = _type.Replace("HierarchyLevelSegment_", "");
                            var itemssegment = selecteditemhierarchy.Split(',');
                            var locationname = itemssegment[itemssegment.Length - 1];
                            archive.intHierarchyId = Convert.ToInt32(itemssegment[0]);
                            archive.strHierarchyName = "[Location] = '" + locationname + "'";
                            archive.intHierarchyConcurrencyId = 1;
                            if (_type.Contains("HierarchyLevelDrillDown_"))
                            {
                                archive.intFromArchiveId = entity.getintArchiveId(Convert.ToInt32(itemssegment[1]),_reportid,Convert.ToDateTime(_asofdate));
                                archive.ysnDrilldown = true;
                                archive.strDrillFilter = entity.getstrRowFilter(Convert.ToInt32(itemssegment[0]));
                            }
                        }
                        else
                        {
                            var items = selecteditemhierarchy.Split(',');
                            var levelid = 0;

                            // A last item containing a semicolon moves the level id to the item
                            // before it, so 14,27;x gives 14 while 14,27 gives 27. A drill-down
                            // from a segment takes the first item.
                            if (items[items.Length - 1].IndexOf(';') != -1)
                            {
                                levelid = Convert.ToInt32(items[items.Length - 2]);
                            }else if (_type.Contains("HierarchyLevelDrillDown_") && _process.Contains("HierarchyLevelSegment_"))
                            {
                                levelid = Convert.ToInt32(items[0]);
                            }
                            else
                            {
                                levelid = Convert.ToInt32(items[items.Length - 1]);
                            }

                            // The level record supplies the hierarchy id, name and concurrency id;
                            // when no record matches, these stay unset.
                            var search1 = entity.GetRecordHierarchyDetail(levelid).FirstOrDefault();

                            if (search1 != null)
                            {
                                archive.intHierarchyId = search1.intReportHierarchyDetailId;
                                archive.strHierarchyName = search1.strLevel;
                                archive.intHierarchyConcurrencyId = search1.intConcurrencyId;
                                
                            }

                            // Summary and drill-down levels link the new archive to the archive
                            // they came from, found by the id in the second item (the first for a
                            // segment drill-down) and the as-of date, and they store a drill
                            // filter. The semicolon forms add DrillDown Total or DrillDown Summary
                            // Total to the row filter text.
                            if (_type.Contains("HierarchyLevelSummary_") || _type.Contains("HierarchyLevelSummaryTotal_") || _type.Contains("HierarchyLevelDrillDown_"))
                            {
                                if (_type.Contains("HierarchyLevelDrillDown_") && _process.Contains("HierarchyLevelSegment_"))
                                {
                                    archive.intFromArchiveId = entity.getintArchiveId(Convert.ToInt32(items[0]), _reportid, Convert.ToDateTime(_asofdate));
                                    archive.ysnDrilldown = true;
                                    archive.strDrillFilter = items[1];
                                }
                                else if (_type.Contains("HierarchyLevelDrillDown_") && _process.Contains(";"))
                                {
                                    archive.intFromArchiveId = entity.getintArchiveId(Convert.ToInt32(items[1]), _reportid, Convert.ToDateTime(_asofdate));
                                    archive.ysnDrilldown = true;
                                    archive.strDrillFilter = entity.getstrRowFilter(Convert.ToInt32(items[0])) + " DrillDown Total";
                                }
                                else if (_type.Contains("HierarchyLevelSummary_") && _type.Contains(";"))
                                {
                                    archive.intFromArchiveId = entity.getintArchiveId(Convert.ToInt32(items[1]), _reportid, Convert.ToDateTime(_asofdate));
                                    archive.ysnDrilldown = true;
                                    archive.strDrillFilter = entity.getstrRowFilter(Convert.ToInt32(items[0])) + " DrillDown Summary Total";
                                }
                                else
                                {
                                    archive.intFromArchiveId = entity.getintArchiveId(Convert.ToInt32(items[1]), _reportid, Convert.ToDateTime(_asofdate));
                                    archive.ysnDrilldown = true;
                                    archive.strDrillFilter = entity.getstrRowFilter(Convert.ToInt32(items[0]));
                                }

 
                            }


                        }

                        archive.intConcurrencyId = 1;

                     

                    }

                    // Saved once per fresh build, after all of its fields are set.
                    entity.AddArchive(archive);
                }


            }
            else
            {
                // The cache is already present. Exports of groups and of csv, xls and xlsx return
                // the cached XtraReport object rather than a replayed copy, because those paths
                // change its bands and labels before exporting.
                if (_export == true)
                {
                    if (_type.Contains("Group") || _type == "csv" || _type == "xls" || _type == "xlsx")
                    {
                        new_report = (XtraReport)this.Session[_guid + "XtraReportCache" + _reportid];
                        return new_report;
                    }
                }
                // Every other call rebuilds nothing: the serialized pages are loaded into the new
                // report's printing system, so viewer callbacks for the same guid show the same
                // pages.
                byte[] cache = (byte[])this.Session[_guid + "ReportCache"];
                DevExpress.XtraPrinting.InternalAccess.PrintingSystemAccessor.LoadVirtualDocument(new_report.PrintingSystem, new MemoryStream(cache));
            }
      
            

      

            return new_report;

      
        }
        #endregion

        /// <summary>
        /// Serializes the report's layout definition, not its generated pages, into a byte array.
        /// </summary>
        private byte[] GetBuffer(XtraReport report)
        {
            using (var ms = new MemoryStream())
            {
                report.SaveLayout(ms);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Appends comments to the detail band: a page break, then one label per comment stacked
        /// downward from y = 20, each placed below the previous one by that label's height, so
        /// heights of 23 give positions 20, 43 and 66. A label's text is the user name, the short
        /// date the comment was added and the comment; a comment without dtmAdded throws on .Value.
        /// </summary>
        public XtraReport AddCommentsPage(XtraReport Report, ReportSetup ReportComponents)

        {

            Band commentBand = Report.Bands[BandKind.Detail];
            XRPageBreak pg = new XRPageBreak();
            commentBand.Controls.Add(pg);
            float starty = 20;
            foreach (var item in ReportComponents.IReportCommentComponent)
            {
                XRLabel lbl = new XRLabel();
                lbl.Name = "lbl" + item.intCommentId;
                lbl.LocationFloat = new DevExpress.Utils.PointFloat(0, starty);
                lbl.Text = item.strUserName + " (" + item.dtmAdded.Value.ToShortDateString() + ") -  " + item.strComment;
                commentBand.Controls.Add(lbl);
                starty += lbl.HeightF;
            }

            return Report;



        }
        /// <summary>
        /// View model passed to both views. For recalculations, reportid holds the source report
        /// and archiveid holds the archive that was opened.
        /// </summary>
        public class ReportModel
        {
            public DevExpress.XtraReports.UI.XtraReport Report { get; set; }
            public int userid { get; set; }
            public int reportid { get; set; }
            public int archiveid { get; set; }
            public string reporttype { get; set; }
            public string reportname { get; set; }
            public string guid { get; set; }
            public string token { get; set; }
            public string asofdate { get; set; }
            public string created { get; set; }
            public string process { get; set; }
            public string extraparam { get; set; }
            public bool IsError { get; set; }
            public string ErrorMessage { get; set; }

        }
    }
}
