/*
 * Exposes the inherited update controller here, with no members of its own.
 */
using StreamingAppGenericAPIAndControllers;

namespace TurnkeyWebAppGeneric.Controllers
{
    public class UpdateController : UpdateController_Base
    {
    }
}
