/*
 * Answers a CheckTransactions web request the same way: xml plus caller IP become arguments to the
 * CheckTransactions portal function, run on an activated EcoSpace that is always returned in
 * finally.
 */
using System.Collections.Generic;
using MDrivenServer.Service;

using System.Net.Http;

using System.Web.Http;
using System.Web.Http.Results;
using Eco.Handles;
using Eco.ModelLayer;
using Eco.ModelService;
using TurnKeyEcoSpaceWithModelFromServer;


namespace StreamingAppGenericAPIAndControllers
{
    /// <summary>
    /// This is the base implementation of a WebAPI endpoint, named CheckTransactions, in TurnKey
    /// </summary>
    public class CheckTransactions_Base : ValuesController_Base
    {
	public string Get(string xml)
	{
	  var arguments = new Dictionary<string, object>();
	  arguments.Add("xml", xml);		
	  arguments.Add("ip", GetIPAddress());

	  var wrapper = GetEcoSpace();
	  try
	  {
		  var ecoSpace = wrapper.EcoSpace;
		  ecoSpace.Active = true;

		  // The "as" cast passes null when the EcoSpace is not a DefaultEcoSpace.
		  var ret = (string)TurnKeyEcoSpaceWrapper.PortalAPIFunction(ecoSpace as DefaultEcoSpace, "CheckTransactions", arguments);

		  return ret;
	  }
	  finally
	  {
		  ReturnEcoSpace(wrapper);
	  }
	}
    }
}
