/*
 * Extends the Eco runtime information to carry a view model's name, its runtime information and a
 * client message counter, and it releases that runtime information when disposed.
 */
using Eco.ViewModel.Runtime;

namespace StreamingApp
{
    public class StreamingViewModelRuntimeInformation : Eco.Services.EcoRuntimeInformation
    {
        public string ViewModelName;
        public ViewModelRuntimeInformation ViewModelRuntimeInformation;
        public int _clientMessageCount = 0;
        private bool disposedValue;

        /// <summary>
        /// The disposedValue flag makes repeated calls harmless, and the view model runtime
        /// information is disposed only when disposing is true.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    ViewModelRuntimeInformation?.Dispose();
                    ViewModelRuntimeInformation = null;
                }
                disposedValue = true;
            }
        }
    }
}
