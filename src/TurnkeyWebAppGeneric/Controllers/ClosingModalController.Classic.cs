/*
 * Exposes the inherited closing modal controller here, adding nothing of its own.
 */
using StreamingAppGenericAPIAndControllers;

namespace TurnkeyWebAppGeneric.Controllers
{
    public class ClosingModalController : ClosingModalController_Base
    {
    }
}
