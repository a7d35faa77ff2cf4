using System;
using System.Linq;
using System.Threading.Tasks;
using braneTra.Common;
using braneTra.GCE.Model;

namespace braneTra.GCE.BusinessLayer
{
    public interface IExportLogBl : IDisposable
    {
        Task<bool> SetStatus(int exportLogId, string status, string message = "");
    }

    /// <summary>The status of queued report exports (tblSRExportLog).</summary>
    public class ExportLogBl : IExportLogBl
    {
        private readonly IRepository _repository;

        public ExportLogBl(IRepository repository)
        {
            _repository = repository;
        }

        /// <summary>Sets the status and message of the export-log row; false when there is no such row.</summary>
        public Task<bool> SetStatus(int exportLogId, string status, string message = "")
        {
            var log = _repository.GetQuery<tblSRExportLog>().FirstOrDefault(l => l.intExportLogId == exportLogId);
            if (log == null) return Task.FromResult(false);
            log.strStatus = status;
            log.strMessage = message ?? "";
            log.dtmDateUpdated = DateTime.Now;
            log.intConcurrencyId++;
            _repository.Save();
            return Task.FromResult(true);
        }

        public void Dispose()
        {
            _repository.Dispose();
        }
    }
}
