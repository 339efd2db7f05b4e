/*
 * Exposes the inherited server stream controller here with no changes.
 */
using StreamingAppGenericAPIAndControllers;

namespace TurnkeyWebAppGeneric.Controllers
{
    public class ServerStreamController : ServerStreamController_Base
    {
    }
}
