/*
 * An MVC controller that lets an external designer push view model XML and style XML into the
 * running app, keyed by a designer guid. DesignThis parses a posted XML body, stores the view
 * model XML per guid and applies the styles only when they differ from the last ones applied. It
 * then forwards the push to the MDDesignComp registered for that guid. Index renders the design
 * view with the stored XML, and StyleOverview loads the style checker view model and redirects to
 * it. The static dictionaries are shared by all requests and each is locked on itself.
 */
using Microsoft.AspNetCore.Mvc;

using System.Collections.Generic;
using System.Security.Claims;
using System.Threading.Tasks;
using EcoSpaceGenericx;
using StreamingApp;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.AspNetCore.Http;
using AppCompleteGenericCommon;
using ModlrExtendedModelLayer;
using StreaminAppCoreWebApp.Controllers;
using System.IO;

namespace StreaminAppCoreWebApp.Controllers
{
  public class MDDesignController : Controller
  {
    /// <summary>
    /// Latest view model XML per designer guid; DesignThis writes it and Index reads it.
    /// </summary>
    private static Dictionary<string, string> _vmxmlDict = new Dictionary<string, string>();
    private static Dictionary<string, MDDesignComp> _designCompDict = new Dictionary<string, MDDesignComp>();


    /// <summary>
    /// Last styles XML that was applied, compared by value so an identical push is not parsed
    /// again.
    /// </summary>
    private static string _stylesxml = null;
    private static HubConnection _DesignPushHubConnection;


    /// <summary>
    /// Builds the hub connection once, then starts it on any call that finds it not Connected.
    /// </summary>
    private async Task EnsureSignalRHub()
    {
      if (_DesignPushHubConnection == null)
      {
        _DesignPushHubConnection = new HubConnectionBuilder().WithUrl(Common.GetApplicationServerUrl() + "ClientPushHub").Build();
      }
      if (_DesignPushHubConnection.State != HubConnectionState.Connected)
      {
        await _DesignPushHubConnection.StartAsync();
      }
    }

    /// <summary>
    /// Removes the entry only if it still holds this same component, so an older component for a
    /// guid cannot remove a newer registration.
    /// </summary>
    public static void DeRegisterSSBlazorComp(string designerGuid, MDDesignComp comp)
    {
      lock (_designCompDict)
      if (_designCompDict.ContainsKey(designerGuid) && _designCompDict[designerGuid] == comp) _designCompDict.Remove(designerGuid);
    }

    /// <summary>
    /// A later registration for the same guid replaces the earlier one.
    /// </summary>
    public static void RegisterSSBlazorComp(string designerGuid, MDDesignComp comp)
    {
      lock (_designCompDict)
      if (_designCompDict.ContainsKey(designerGuid)) _designCompDict[designerGuid] = comp;
      else _designCompDict.Add(designerGuid, comp);
    }



    public async Task<IActionResult> Index(string designerguid)
    {
      ViewBag.ApplicationName = TurnKeyEcoSpaceWithModelFromServer.TurnkeySettingFromFile.TurnKeySetting_ApplicationName;
      ViewBag.Version = "7.2.0.16743";
      ViewBag.View = "Design";
      ViewBag.DesignerGuid = designerguid;

      ViewBag.VMXML = GetVMXMLFromDesignerGuid(designerguid);

      return View();

    }

    public async Task<IActionResult> StyleOverview()
    {
      ViewBag.ApplicationName = TurnKeyEcoSpaceWithModelFromServer.TurnkeySettingFromFile.TurnKeySetting_ApplicationName;
      ViewBag.Version = "7.2.0.16743";
      ViewBag.View = "StyleChecker";
      ViewBag.DesignerGuid = "nothing";

      Eco.ViewModel.Runtime.ViewModelRTCreator vmcre = Eco.ViewModel.Runtime.ViewModelDefinitionsInApplication.ViewModelFromName("MDrivenStyleChecker", typeof(ModlrExtendedModelLayer.EcoModelLayerSpace_WithDiagrams));

      System.Xml.Linq.XDocument xdoc = vmcre.GetAsXml();
      // Sets the Name of the first Class element inside the root's first Class element before the
      // XML goes to the local designer update.
      xdoc.Root.Element("Class").Element("Class").Attribute("Name").Value = "*RootClass";


      StreamingAppInstance.LocalDesignerUpdate(xdoc.ToString(), typeof(EcoSpaceGenericx.RunningModelEcoSpace_A0));

      string classname = "MDrivenStyleChecker";


      return LocalRedirect("/appl/" + classname + "/$null$");

    }
    /// <summary>
    /// An unknown guid yields an empty string, so the view gets "" rather than null.
    /// </summary>
    public static string GetVMXMLFromDesignerGuid(string designerguid)
    {
      string s;
      lock (_vmxmlDict)
      if (_vmxmlDict.TryGetValue(designerguid, out s)) return s;
      return "";
    }

    [HttpPost]
    public async Task<IActionResult> DesignThis()
    {
      string requestBody;
      using (var reader = new StreamReader(Request.Body))
      {
        requestBody = await reader.ReadToEndAsync();
      }

      // A missing designerguid, vmxml or stylesxml child gives null through the null-conditional
      // access.
      var doc = System.Xml.Linq.XDocument.Parse(requestBody);
      var designerguid = doc.Root.Element("designerguid")?.Value;
      var vmxml = doc.Root.Element("vmxml")?.Value;
      var stylesxml = doc.Root.Element("stylesxml")?.Value;

      // An empty vmxml leaves the stored XML for this guid unchanged.
      if (!string.IsNullOrEmpty(vmxml))
      {
        lock (_vmxmlDict) _vmxmlDict[designerguid] = vmxml;
      }

      bool refreshStylesInBrowser = false;

      if (!string.IsNullOrEmpty(stylesxml))
      {
        // only react to change
        if (_stylesxml != stylesxml)
        {




          Eco.Actions.Runtime.ActionsRTCreator art = Eco.Actions.Runtime.ActionsRTCreator.LoadFromXmlString(stylesxml);
          var xelement = art.XDoc.Root.Element("StylesInModel");
          // If no actions runtime exists yet, the styles XML itself is loaded as the actions, and
          // the runtime is fetched again before the styles are parsed into it.
          var ar = Eco.ViewModel.Runtime.ViewModelDefinitionsInApplication.GetActionsRuntime(typeof(EcoSpaceGenericx.RunningModelEcoSpace_A0));
          if (ar == null)
          {
            Eco.ViewModel.Runtime.ViewModelDefinitionsInApplication.ExternalLoadOfActions(typeof(EcoSpaceGenericx.RunningModelEcoSpace_A0), stylesxml);
            ar = Eco.ViewModel.Runtime.ViewModelDefinitionsInApplication.GetActionsRuntime(typeof(EcoSpaceGenericx.RunningModelEcoSpace_A0));
          }
          if (ar != null)
            art.ParseStylesInModel(ar, xelement);
          // Clears cached style state so the newly injected styles are picked up on refresh.
          Eco.ViewModel.Runtime.ViewModelReferenceTypeSupport.ResetStyleInModelToAllowForInjectedRefresh();

          _stylesxml = stylesxml;

          refreshStylesInBrowser = true;
        }
      }




      MDDesignComp comp;
      // With no registered component for the guid, the request still returns Ok after storing the
      // XML.
      lock (_designCompDict) _designCompDict.TryGetValue(designerguid, out comp);
      if (comp != null)
      {
        await comp.NewDesignedPushed(vmxml, refreshStylesInBrowser);

      }

      return Ok();
    }
  }
}
