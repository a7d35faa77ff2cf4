/*
 * Updates the status of queued report exports through a repository, and adds a raw SQL query
 * helper to IRepository. ExportLogBl owns the repository it is given and disposes it together with
 * itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using braneTra.Common;
using braneTra.GCE.Model;

namespace braneTra.GCE.BusinessLayer;

public interface IExportLogBl : IDisposable
{
    Task<bool> SetStatus(int exportLogId, string status, string message = "");
}

// The status of queued report exports (tblSRExportLog).
public class ExportLogBl(IRepository repository) : IExportLogBl
{
    // False when there is no such row.
    public Task<bool> SetStatus(int exportLogId, string status, string message = "")
    {
        // The row is read tracked, so Save writes the changes. A null message is stored as "", and
        // every update raises intConcurrencyId by one.
        var log = repository.GetQuery<tblSRExportLog>().FirstOrDefault(l => l.intExportLogId == exportLogId);
        if (log == null) return Task.FromResult(false);
        log.strStatus = status;
        log.strMessage = message ?? "";
        log.dtmDateUpdated = DateTime.Now;
        log.intConcurrencyId++;
        repository.Save();
        // The work runs synchronously, so the returned task is already complete.
        return Task.FromResult(true);
    }

    public void Dispose() => repository.Dispose();
}

public static class RepositoryQuery
{
    // Runs a SELECT on the repository's connection with @-parameters (null as NULL): its column names and rows.
    public static List<object[]> Query(this IRepository repository, string sql, IDictionary<string, object> parameters, out List<string> names)
    {
        // Uses the context's own connection, which is opened here and closed in finally even when
        // the query fails.
        var connection = repository.ContextManager.Database.Connection;
        connection.Open();
        try
        {
            using var command = connection.CreateCommand();
            command.CommandText = sql;
            foreach (var p in parameters)
            {
                var parameter = command.CreateParameter();
                parameter.ParameterName = p.Key;
                // A null value is sent as DBNull.Value, that is, SQL NULL.
                parameter.Value = p.Value ?? DBNull.Value;
                command.Parameters.Add(parameter);
            }
            using var reader = command.ExecuteReader();
            // names is set only once the reader opens. Database nulls come back in the rows as
            // DBNull.Value.
            names = Enumerable.Range(0, reader.FieldCount).Select(reader.GetName).ToList();
            var rows = new List<object[]>();
            while (reader.Read())
            {
                var row = new object[reader.FieldCount];
                reader.GetValues(row);
                rows.Add(row);
            }
            return rows;
        }
        finally
        {
            connection.Close();
        }
    }
}
