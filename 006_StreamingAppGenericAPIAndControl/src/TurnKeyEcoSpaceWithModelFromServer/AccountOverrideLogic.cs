using System;

namespace TurnKeyEcoSpaceWithModelFromServer
{
	public static class AccountOverrideLogic
	{
		/// <summary>
		/// Returns an empty string when the model has no SysSingleton class or no AccountOverride
		/// attribute, so OCL is never evaluated against a missing member.
		/// </summary>
		public static System.String LookupValue(Eco.Handles.EcoSpace es)
		{
			var value1 = es.TypeSystem.AllClasses.GetItemByName("SysSingleton");
			if (value1 != null) {
				var value2 = value1.AllStructuralFeatures.GetItemByName("AccountOverride");
				if (value2 != null) {
					var value = @"SysSingleton.oclSingleton.AccountOverride";
					var ocl = es.GetEcoService<Eco.Services.IOclService>();
					return ocl.Evaluate(value).GetValue<System.String>();
				}
			}
			return "";
		}
	}
}
