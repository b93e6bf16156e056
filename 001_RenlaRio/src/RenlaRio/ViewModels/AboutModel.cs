namespace RenlaRio.ViewModels
{
    /// <summary>
    /// DataContext of the about page: its licence and privacy links.
    /// </summary>
    public class AboutModel
    {
        public string UrlLic { get; set; }
        public string UrlPriv { get; set; }
    }
}
