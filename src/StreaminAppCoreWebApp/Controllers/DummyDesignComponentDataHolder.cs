/*
 * A component data holder with no view model column behind it, so every value comes back empty or
 * as a fixed default.
 */
using Eco.ViewModel.Runtime;
using MDriven.SharedInterfaces.WebAssembly;

namespace StreaminAppCoreWebApp.Controllers
{
    public class DummyDesignComponentDataHolder : ServerSideCompHoldForModelIndependantDesign
    {
        public DummyDesignComponentDataHolder():base(null)
        {            
        }
    }

}
