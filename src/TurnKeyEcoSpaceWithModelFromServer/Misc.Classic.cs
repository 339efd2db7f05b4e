using System;
using Eco.Handles;
using Eco.ObjectRepresentation;

namespace TurnKeyEcoSpaceWithModelFromServer {
public static class Misc {

  /// <summary>
  /// Unknown views give false, as classic pages do. A view named "index" without an MVC tag, or
  /// any view tagged MVC true, is a classic page; every other known view is not.
  /// </summary>
  static public bool IsThisNotExplicitMVCNav(string view, EcoSpace es) {
    var vm = Eco.ViewModel.Runtime.ViewModelDefinitionsInApplication.ViewModelFromName(view, es);
    if(vm == null)
      return false;
    var tag = vm.GetRootTaggedValues();
    if(tag.TaggedValues != null) { //MVC = true
      var com = tag.TaggedValues.GetItemByTag("MVC");
      if(com == null && view.ToLower() == "index")
        return false;
      if(com != null && com.Value != null && (com.Value.ToLower() == "true"))
        return false;
    }
    return true;
  }

  /// <summary>
  /// Only a BLAZOR tag equal to "true", in any case, returns true; a missing tag or missing tagged
  /// values gives false.
  /// </summary>
  static public bool IsThisBlazorNav(string view, EcoSpace es) {
    var vm = Eco.ViewModel.Runtime.ViewModelDefinitionsInApplication.ViewModelFromName(view, es);
    if(vm == null)
      return false;
    var tag = vm.GetRootTaggedValues();
    if(tag.TaggedValues != null) {
      var com = tag.TaggedValues.ValueForTag("BLAZOR", "false");
      return (com.ToLower() == "true");
    } else
      return false;
  }

  static public string GetAngularOrBlazorUrlPart(Eco.ObjectRepresentation.IEcoServiceProvider spToUse) {
    return "App#";
  }
}
}
