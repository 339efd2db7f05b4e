/*
 * Exposes the inherited open modal controller here, adding no members.
 */
using StreamingAppGenericAPIAndControllers;

namespace TurnkeyWebAppGeneric.Controllers
{
    public class OpenModalController : OpenModalController_Base
    {
    }
}
