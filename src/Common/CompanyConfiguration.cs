using System;
using System.Configuration;
using System.Data.SqlClient;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace braneTra.Common;

// Settings of the current company: columns of its tblSMCompanyPreference row.
public static class CompanyConfiguration
{
    // The column's value (default(T) when null or when there is no row); completes on the request's thread, which names the company.
    public static Task<T> GetValueAsync<T>(string column)
    {
        if (!Regex.IsMatch(column ?? "", @"^[A-Za-z_]\w*$")) throw new ArgumentException("Not a column name: " + column, nameof(column));
        var setting = ConfigurationManager.ConnectionStrings[Security.GetCompanyName() ?? ""] ?? throw new InvalidOperationException("No company database is selected.");
        using var connection = new SqlConnection(setting.ConnectionString);
        using var command = new SqlCommand($"SELECT TOP 1 [{column}] FROM tblSMCompanyPreference ORDER BY intCompanyPreferenceId", connection);
        connection.Open();
        var value = command.ExecuteScalar();
        var type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
        return Task.FromResult(value == null || value == DBNull.Value ? default : (T)(type.IsInstanceOfType(value) ? value : Convert.ChangeType(value, type, CultureInfo.InvariantCulture)));
    }
}
