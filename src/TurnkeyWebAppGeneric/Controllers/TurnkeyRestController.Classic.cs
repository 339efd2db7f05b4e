/*
 * Exposes the inherited REST controller base under this namespace, adding nothing.
 */
namespace TurnkeyWebAppGeneric.Controllers
{
    public class TurnkeyRestController : StreamingAppGenericAPIAndControllers.TurnkeyRestControllerBase
    {
    }
}
