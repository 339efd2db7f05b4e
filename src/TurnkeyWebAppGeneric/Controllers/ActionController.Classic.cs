/*
 * Exposes the inherited action controller in this namespace, without adding any behaviour.
 */
using StreamingAppGenericAPIAndControllers;

namespace TurnkeyWebAppGeneric.Controllers
{
    public class ActionController : ActionController_Base
    {
    }
}
