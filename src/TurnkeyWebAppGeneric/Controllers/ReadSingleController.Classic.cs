/*
 * Exposes the inherited single read controller here, adding nothing of its own.
 */
using StreamingAppGenericAPIAndControllers;

namespace TurnkeyWebAppGeneric.Controllers
{
    public class ReadSingleController : ReadSingleController_Base
    {
    }

}
