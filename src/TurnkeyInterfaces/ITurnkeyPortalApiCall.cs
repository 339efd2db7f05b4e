/*
 * Defines one call that takes an untyped eco space, a function name and named parameters, and
 * returns an untyped result.
 */
using System.Collections.Generic;

namespace TurnkeyInterfaces
{
    public interface ITurnkeyPortalApiCall
    {
        object PortalAPIFunction(object untypedDefaultEcoSpace, string function, Dictionary<string, object> parameters);
    }
}
