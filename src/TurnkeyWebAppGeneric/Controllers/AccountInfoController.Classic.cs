/*
 * Exposes the inherited account info controller here, adding no members of its own.
 */
using StreamingAppGenericAPIAndControllers;

namespace TurnkeyWebAppGeneric.Controllers
{
    public class AccountInfoController : AccountInfoController_Base
    {
    }

}
