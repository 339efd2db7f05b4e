/*
 * Exposes the inherited license check controller in this namespace, adding no members.
 */
using StreamingAppGenericAPIAndControllers;

namespace TurnkeyWebAppGeneric.Controllers
{
    public class CheckLicenseController : CheckLicenseController_Base
    {
    }
}
