/*
 * Exposes the inherited transaction check type as a controller here, unchanged.
 */
using StreamingAppGenericAPIAndControllers;

namespace TurnkeyWebAppGeneric.Controllers
{
    public class CheckTransactionsController : CheckTransactions_Base
    {
    }
}
