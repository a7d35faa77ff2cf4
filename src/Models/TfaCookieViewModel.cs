/*
 * Plain data holder with an integer id, two strings and no logic.
 */
namespace braneTra.Web.Models
{
    public class TfaCookieViewModel
    {
        public int EntityId { get; set; }
        public string Token { get; set; }
        public string Company { get; set; }
    }
}
