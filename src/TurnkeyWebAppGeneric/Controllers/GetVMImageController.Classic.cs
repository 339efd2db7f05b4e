/*
 * Exposes the inherited view model image controller in this namespace unchanged.
 */
using StreamingAppGenericAPIAndControllers;

namespace TurnkeyWebAppGeneric.Controllers
{
    public class GetVMImageController : GetVMImageController_Base
    {
    }
}
