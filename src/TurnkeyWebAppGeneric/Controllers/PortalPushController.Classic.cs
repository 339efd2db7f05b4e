/*
 * Exposes the inherited portal push controller in this namespace, unchanged.
 */
using StreamingAppGenericAPIAndControllers;

namespace TurnkeyWebAppGeneric.Controllers
{
    public class PortalPushController : PortalPushController_Base
    {
    }
}
