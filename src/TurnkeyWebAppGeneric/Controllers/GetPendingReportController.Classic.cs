/*
 * Exposes the inherited pending report controller here with no changes.
 */
using StreamingAppGenericAPIAndControllers;

namespace TurnkeyWebAppGeneric.Controllers
{
    public class GetPendingReportController : GetPendingReportController_Base
    {
    }
}
