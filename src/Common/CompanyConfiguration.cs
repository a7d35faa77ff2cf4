using System;
using System.Configuration;
using System.Data.SqlClient;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace braneTra.Common
{
    /// <summary>Settings of the current company: columns of its tblSMCompanyPreference row.</summary>
    public static class CompanyConfiguration
    {
        /// <summary>The column's value (default(T) when null or when there is no row). Completes at once, on the
        /// request's thread, since the company is read from the request.</summary>
        public static Task<T> GetValueAsync<T>(string column)
        {
            if (!Regex.IsMatch(column ?? "", @"^[A-Za-z_]\w*$")) throw new ArgumentException("Not a column name: " + column, "column");
            var company = Security.GetCompanyName();
            var setting = string.IsNullOrEmpty(company) ? null : ConfigurationManager.ConnectionStrings[company];
            if (setting == null) throw new InvalidOperationException("No company database is selected.");
            using (var connection = new SqlConnection(setting.ConnectionString))
            using (var command = new SqlCommand("SELECT TOP 1 [" + column + "] FROM tblSMCompanyPreference ORDER BY intCompanyPreferenceId", connection))
            {
                connection.Open();
                var value = command.ExecuteScalar();
                if (value == null || value == DBNull.Value) return Task.FromResult(default(T));
                var type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
                return Task.FromResult((T)(type.IsInstanceOfType(value) ? value : Convert.ChangeType(value, type, CultureInfo.InvariantCulture)));
            }
        }
    }
}
