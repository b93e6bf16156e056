/*
 * Four outcomes: failure, a configuration update, a software update, or a connection error.
 */
namespace RenlaRio.Utils.WebClient.Objects
{
    public enum UpdateRequiredResult
    {
        Failed,
        ConfigUpdate,
        SoftwareUpdate,
        ConnectError
    }
}
