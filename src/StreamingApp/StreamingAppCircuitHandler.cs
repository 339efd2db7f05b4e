/*
 * Hooks into Blazor Server circuit events. Both overrides pass opened and closed circuits straight
 * to the base CircuitHandler and add no behaviour of their own.
 */
using Microsoft.AspNetCore.Components.Server.Circuits;
using System.Threading.Tasks;
using System.Threading;

namespace StreamingApp
{
    public class StreamingAppCircuitHandler : CircuitHandler
    {
        public override Task OnCircuitOpenedAsync(Circuit circuit, CancellationToken cancellationToken)
        {
            return base.OnCircuitOpenedAsync(circuit, cancellationToken);
        }

        public override Task OnCircuitClosedAsync(Circuit circuit, CancellationToken cancellationToken)
        {
            return base.OnCircuitClosedAsync(circuit, cancellationToken);
        }
    }
}
