using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using braneTra.Common;
using braneTra.GCE.BusinessLayer;

namespace braneTra.FinancialReportDesigner;

// An account's general-ledger totals as of a date (Period: from the first of that month).
public class AccountBalance
{
    public int intAccountId { get; set; }
    public string strAccountId { get; set; }
    public string strDescription { get; set; }
    public string strLocation { get; set; }
    public decimal dblDebit { get; set; }
    public decimal dblCredit { get; set; }
    public decimal dblPeriod { get; set; }
    public decimal dblBalance => dblDebit - dblCredit;
}

public static class Ledger
{
    // Every account with its posted totals up to the end of the as-of day.
    public static List<AccountBalance> Balances(IRepository repository, DateTime asOf)
    {
        var rows = repository.Query("SELECT A.intAccountId, A.strAccountId, A.strDescription, A.strLocation, SUM(COALESCE(D.dblDebit, 0)), SUM(COALESCE(D.dblCredit, 0)), " +
            "SUM(CASE WHEN D.dtmDate >= @from THEN D.dblDebit - D.dblCredit ELSE 0 END) FROM tblGLAccount A LEFT JOIN tblGLDetail D ON D.intAccountId = A.intAccountId " +
            "AND D.ysnIsUnposted = 0 AND D.dtmDate < @to GROUP BY A.intAccountId, A.strAccountId, A.strDescription, A.strLocation ORDER BY A.strAccountId",
            new Dictionary<string, object> { ["@from"] = new DateTime(asOf.Year, asOf.Month, 1), ["@to"] = asOf.Date.AddDays(1) }, out _);
        decimal Dec(object value) => value == DBNull.Value ? 0m : Convert.ToDecimal(value);
        return rows.Select(r => new AccountBalance
        {
            intAccountId = Convert.ToInt32(r[0]), strAccountId = r[1] as string, strDescription = r[2] as string, strLocation = r[3] as string,
            dblDebit = Dec(r[4]), dblCredit = Dec(r[5]), dblPeriod = Dec(r[6])
        }).ToList();
    }

    // Whether an account is in a row's accounts filter: comma-separated account ids, a trailing % for a prefix.
    public static bool Matches(string accountsUsed, string accountId) => (accountsUsed ?? "").Split(',').Select(f => f.Trim()).Where(f => f.Length > 0)
        .Any(f => f.EndsWith("%") ? (accountId ?? "").StartsWith(f.TrimEnd('%'), StringComparison.OrdinalIgnoreCase) : string.Equals(f, accountId, StringComparison.OrdinalIgnoreCase));

    // The location of a segment filter such as "[Location] = 'North'", or null.
    public static string Location(string filter)
    {
        var m = Regex.Match(filter ?? "", @"\[Location\]\s*=\s*'([^']*)'", RegexOptions.IgnoreCase);
        return m.Success ? m.Groups[1].Value : null;
    }
}

// Sets a header of the current request (the viewer passes the caller's token on as Authorization), in .NET Framework's header collection or Mono's.
public static class RequestHeaders
{
    public static void Set(string name, string value)
    {
        var headers = System.Web.HttpContext.Current.Request.Headers;
        var type = headers.GetType();
        const BindingFlags flags = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.InvokeMethod;
        var net = type.GetMethod("MakeReadWrite", flags) != null;
        _ = headers[name]; // Mono reads the request's headers in on first use
        type.InvokeMember(net ? "MakeReadWrite" : "Unprotect", flags, null, headers, null);
        if (net) type.InvokeMember("InvalidateCachedArrays", flags, null, headers, null);
        type.InvokeMember("BaseSet", flags, null, headers, [name, new System.Collections.ArrayList { value }]);
        type.InvokeMember(net ? "MakeReadOnly" : "Protect", flags, null, headers, null);
    }
}
