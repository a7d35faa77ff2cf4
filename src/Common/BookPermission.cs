namespace braneTra.Common
{
    /// <summary>A book the user may use in a multi-company setup, as the token claim carries it.</summary>
    public class BookPermission
    {
        public int intBookId { get; set; }
        public string strBook { get; set; }
        public int? intSubBookId { get; set; }
        public string strSubBook { get; set; }
    }
}
