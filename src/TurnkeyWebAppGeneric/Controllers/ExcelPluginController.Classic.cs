/*
 * Exposes the inherited Excel plugin controller in this namespace, adding nothing.
 */
using StreamingAppGenericAPIAndControllers;

namespace TurnkeyWebAppGeneric.Controllers
{
    public class ExcelPluginController : ExcelPluginController_Base
    {
    }
}
