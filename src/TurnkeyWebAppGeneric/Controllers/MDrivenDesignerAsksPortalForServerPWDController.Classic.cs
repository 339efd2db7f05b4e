/*
 * Exposes the inherited designer password request controller here, adding nothing.
 */
using StreamingAppGenericAPIAndControllers;

namespace TurnkeyWebAppGeneric.Controllers
{
    public class MDrivenDesignerAsksPortalForServerPWDController : MDrivenDesignerAsksPortalForServerPWDController_Base 
    {
    }
}
