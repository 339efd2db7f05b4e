/*
 * Exposes the inherited logging controller here, with no members of its own.
 */
using StreamingAppGenericAPIAndControllers;

namespace TurnkeyWebAppGeneric.Controllers
{
    public class LoggingController : LoggingController_Base
    {
    }
}
