/*
 * Holds a view model's name, its runtime information and a client message count; disposing it
 * disposes that runtime information once and clears the reference.
 */
using Eco.ViewModel.Runtime;

namespace StreamingApp {
public class StreamingViewModelRuntimeInformation : Eco.Services.EcoRuntimeInformation {
  public string ViewModelName;
  public ViewModelRuntimeInformation ViewModelRuntimeInformation;
  public int _clientMessageCount;

  private bool disposedValue;

  protected override void Dispose(bool disposing) {
    // The flag makes any later Dispose call do nothing.
    if(!disposedValue) {
      if(disposing) {
        ViewModelRuntimeInformation?.Dispose();
        ViewModelRuntimeInformation = null;
      }

      disposedValue = true;
    }
  }
}
}
