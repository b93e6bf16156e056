namespace RenlaRio.Utils.WebClient.Objects
{
    /// <summary>
    /// Base of the result objects that the Client returns; StringExtensions.ErrorLog reads
    /// ErrorMessage when a result is logged.
    /// </summary>
    public class BaseResult
    {
        public string ErrorMessage { get; protected set; }
    }
}
