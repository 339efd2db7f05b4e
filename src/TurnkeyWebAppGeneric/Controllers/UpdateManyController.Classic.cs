/*
 * Exposes the inherited many-update controller in this namespace, unchanged.
 */
using StreamingAppGenericAPIAndControllers;

namespace TurnkeyWebAppGeneric.Controllers
{
    public class UpdateManyController : UpdateManyController_Base
    {
    }
}
