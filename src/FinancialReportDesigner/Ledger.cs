using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;
using braneTra.Common;
using braneTra.GCE.BusinessLayer;

namespace braneTra.FinancialReportDesigner
{
    /// <summary>An account's general-ledger totals as of a date (Period: from the first of that month).</summary>
    public class AccountBalance
    {
        public int intAccountId { get; set; }
        public string strAccountId { get; set; }
        public string strDescription { get; set; }
        public string strLocation { get; set; }
        public decimal dblDebit { get; set; }
        public decimal dblCredit { get; set; }
        public decimal dblPeriod { get; set; }
        public decimal dblBalance { get { return dblDebit - dblCredit; } }
    }

    public static class Ledger
    {
        const string BalancesSql =
            "SELECT A.intAccountId, A.strAccountId, A.strDescription, A.strLocation, " +
            "SUM(COALESCE(D.dblDebit, 0)) AS dblDebit, SUM(COALESCE(D.dblCredit, 0)) AS dblCredit, " +
            "SUM(CASE WHEN D.dtmDate >= @from THEN D.dblDebit - D.dblCredit ELSE 0 END) AS dblPeriod " +
            "FROM tblGLAccount A LEFT JOIN tblGLDetail D ON D.intAccountId = A.intAccountId AND D.ysnIsUnposted = 0 AND D.dtmDate < @to " +
            "GROUP BY A.intAccountId, A.strAccountId, A.strDescription, A.strLocation ORDER BY A.strAccountId";

        /// <summary>Every account with its posted totals up to the end of the as-of day.</summary>
        public static List<AccountBalance> Balances(IRepository repository, DateTime asOf)
        {
            var connection = repository.ContextManager.Database.Connection;
            var opened = connection.State != ConnectionState.Open;
            if (opened) connection.Open();
            try
            {
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = BalancesSql;
                    foreach (var p in new[] { Tuple.Create("@from", new DateTime(asOf.Year, asOf.Month, 1)), Tuple.Create("@to", asOf.Date.AddDays(1)) })
                    {
                        var parameter = command.CreateParameter();
                        parameter.ParameterName = p.Item1;
                        parameter.DbType = DbType.DateTime;
                        parameter.Value = p.Item2;
                        command.Parameters.Add(parameter);
                    }
                    var result = new List<AccountBalance>();
                    using (var reader = command.ExecuteReader())
                        while (reader.Read())
                            result.Add(new AccountBalance
                            {
                                intAccountId = Convert.ToInt32(reader["intAccountId"]),
                                strAccountId = reader["strAccountId"] as string,
                                strDescription = reader["strDescription"] as string,
                                strLocation = reader["strLocation"] as string,
                                dblDebit = Dec(reader["dblDebit"]),
                                dblCredit = Dec(reader["dblCredit"]),
                                dblPeriod = Dec(reader["dblPeriod"])
                            });
                    return result;
                }
            }
            finally
            {
                if (opened) connection.Close();
            }
        }

        static decimal Dec(object value) { return value == null || value == DBNull.Value ? 0m : Convert.ToDecimal(value); }

        /// <summary>Whether an account is in a row's accounts filter: comma-separated account ids, a trailing % for a prefix.</summary>
        public static bool Matches(string accountsUsed, string accountId)
        {
            return (accountsUsed ?? "").Split(',').Select(f => f.Trim()).Where(f => f.Length > 0)
                .Any(f => f.EndsWith("%") ? (accountId ?? "").StartsWith(f.TrimEnd('%'), StringComparison.OrdinalIgnoreCase)
                                          : string.Equals(f, accountId, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>The location of a segment filter such as "[Location] = 'North'", or null.</summary>
        public static string Location(string filter)
        {
            var m = Regex.Match(filter ?? "", @"\[Location\]\s*=\s*'([^']*)'", RegexOptions.IgnoreCase);
            return m.Success ? m.Groups[1].Value : null;
        }
    }

    /// <summary>Sets a header of the current request (the viewer passes the caller's token on as Authorization);
    /// works with .NET Framework's header collection and with Mono's.</summary>
    public static class RequestHeaders
    {
        public static void Set(string name, string value)
        {
            var headers = System.Web.HttpContext.Current.Request.Headers;
            var type = headers.GetType();
            const System.Reflection.BindingFlags flags = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic |
                                                         System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.InvokeMethod;
            var net = type.GetMethod("MakeReadWrite", flags) != null;
            var loaded = headers[name]; // Mono reads the request's headers in on first use
            type.InvokeMember(net ? "MakeReadWrite" : "Unprotect", flags, null, headers, null);
            if (net) type.InvokeMember("InvalidateCachedArrays", flags, null, headers, null);
            type.InvokeMember("BaseSet", flags, null, headers, new object[] { name, new System.Collections.ArrayList { value } });
            type.InvokeMember(net ? "MakeReadOnly" : "Protect", flags, null, headers, null);
        }
    }
}
