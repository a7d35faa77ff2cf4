using System.Web;

namespace braneTra.GCE.Core
{
    /// <summary>Server-side state of a search screen, kept in the session under its screen id.</summary>
    public static class SearchScreenSession
    {
        public static void ClearSession(string searchScreenUID)
        {
            HttpContext.Current?.Session?.Remove(searchScreenUID);
        }
    }
}
