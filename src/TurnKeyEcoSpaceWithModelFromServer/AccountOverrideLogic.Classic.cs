/*
 * Returns the AccountOverride value of the SysSingleton object through OCL, or an empty string
 * when the model lacks that class or that member.
 */
using System;

namespace TurnKeyEcoSpaceWithModelFromServer
{
	public static class AccountOverrideLogic
	{
		public static System.String LookupValue(Eco.Handles.EcoSpace es)
		{
			var sysSingletonClass = es.TypeSystem.AllClasses.GetItemByName("SysSingleton");
			if (sysSingletonClass != null) {
				var accountOverride = sysSingletonClass.AllStructuralFeatures.GetItemByName("AccountOverride");
				if (accountOverride != null) {
					var ocl = es.GetEcoService<Eco.Services.IOclService>();
					// Evaluated only after both names were found in the type system.
					return ocl.Evaluate(@"SysSingleton.oclSingleton.AccountOverride").GetValue<System.String>();
				}
			}
			return "";
		}
	}
}
