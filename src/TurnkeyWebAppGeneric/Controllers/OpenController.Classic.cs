/*
 * Exposes the inherited open controller in this namespace, without added behaviour.
 */
using StreamingAppGenericAPIAndControllers;

namespace TurnkeyWebAppGeneric.Controllers
{
    public class OpenController : OpenController_Base
    {
    }
}
