/*
 * Exposes the inherited row click controller here, with no members of its own.
 */
using StreamingAppGenericAPIAndControllers;

namespace TurnkeyWebAppGeneric.Controllers
{
    public class ActionRowClickController : ActionRowClickController_Base
    {
    }
}
