/*
 * Exposes the inherited view model file controller here, adding nothing.
 */
using StreamingAppGenericAPIAndControllers;

namespace TurnkeyWebAppGeneric.Controllers
{
    public class GetVMFileController : GetVMFileController_Base
    {
    }
}
