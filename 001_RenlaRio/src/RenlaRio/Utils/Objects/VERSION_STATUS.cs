/*
 * Four possible outcomes of a version check, including a connection failure.
 */
using System.Security.Principal;

namespace RenlaRio.Utils.Objects
{
    public enum VERSION_STATUS { UNKNOWN, NEED_UPDATE, NO_NEED_UPDATE, ERROR_CONNECTION };
}
