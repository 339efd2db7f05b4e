/*
 * Registers itself as the model layer's Rebel file handler from its static constructor, and does
 * three jobs: it renders a span's view model as design-time HTML, answers which span columns lack
 * a display position, and loads or saves the model as bytes. GetVMHtmlForDesign fills a per-span
 * set of columns without a display position, so SpanColumnDoesNotHaveDisplayPosition can only
 * return true for a span after that span has been rendered. Loading with replaceexisting first
 * deletes the existing objects, except the ModlrSingleton one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Eco.Modlr.ModelEditor.Class_Diagram_Layout;
using Eco.Modlr.ModelEditor.Logic;
using Modlr.Logic;
using Eco.CSSGridLayout;
using Eco.MVC;
using Eco.ViewModel.Plugins;
using Eco.ViewModel.Runtime;
using Eco.ModelLayer;
using Eco.Handles;
using ModlrDiagrams;
using Eco.ObjectRepresentation;
using ModlrExtendedModelLayer;
using Eco.UmlRt;

namespace TurnKeyEcoSpaceWithModelFromServer {
public class ModlrRebelBridge : IMDrivenRebelFileHandler {
  static ModlrRebelBridge() {
    EcoModelLayerSpace_WithDiagrams.MDrivenRebelFileHandler = new ModlrRebelBridge();
  }

  //must call this so the static constructor gets ran.
  //if we don't use all values we get dropped due to null (ie GetVMHtmlForDesign)
  public static void Init() {}

  //This uses AngularControlRenderer - CSS grid also possible
  public string GetVMHtmlForDesign(EcoModelLayerSpace_WithDiagrams es, Span sp) {
    StringBuilder _sb = new StringBuilder();
    string roomname = "";
    var vm = ModlrRunStuff.SpanToViewModelRTCreator(sp, ref roomname);
    ITypeSystemService tss;
    var typesystem = ModlrRunStuff.ModelToTypeSystem(es, "", out tss);
    var serviceProvider = ModlrRunStuff.WrapTypeSystemServiceInSP(tss);
    var CSSRenderer = new AngularControlRenderer();
    var uiCreator = new CSSGridViewUICreator(CSSRenderer, _sb, vm);
    // The UI creator was given _sb, so the HTML returned at the end is what this iteration writes
    // into it; the returned view model is then scanned for columns.
    var viewModel = vm.Iterate(null, uiCreator, "DesignInProgress", null, null, null, serviceProvider);
    // add all required columns with missing display pos to _dictForSpanColumnsWithoutDisplayPos
    if(!_dictForSpanColumnsWithoutDisplayPos.ContainsKey(sp))
      _dictForSpanColumnsWithoutDisplayPos.Add(sp, new HashSet<string>());
    // Clearing drops columns left from an earlier render of the same span, so the set reflects
    // only this render.
    _dictForSpanColumnsWithoutDisplayPos[sp].Clear();
    foreach(var vmC in viewModel.AllViewModelClasses.Values) {
      // Columns of admin view model classes are never recorded.
      if(vmC.IsAdmin)
        continue;
      foreach(var vmCol in vmC.Columns) {
        if(!vmCol.HasDisplayPosition()) {
          _dictForSpanColumnsWithoutDisplayPos[sp].Add(vmCol.Identity);
        }
      }
    }
    return _sb.ToString();
  }

  /// <summary>
  /// Keyed by span, filled by GetVMHtmlForDesign and read by SpanColumnDoesNotHaveDisplayPosition;
  /// entries are only cleared per span, not removed.
  /// </summary>
  Dictionary<Span, HashSet<string>> _dictForSpanColumnsWithoutDisplayPos =
      new Dictionary<Span, HashSet<string>>();
  public bool SpanColumnDoesNotHaveDisplayPosition(
      EcoModelLayerSpace_WithDiagrams es, ModlrDiagrams.Column c) {
    HashSet<string> hsstr;
    // A column with no nesting base, or one whose span has not been rendered yet, gives false.
    if(_dictForSpanColumnsWithoutDisplayPos != null && c.SpanNestingBase != null &&
        _dictForSpanColumnsWithoutDisplayPos.TryGetValue(c.SpanNestingBase.OwningSpan, out hsstr)) {
      return hsstr.Contains(c.id);
    }
    return false;
  }

  public void LoadModlrBytes(
      EcoModelLayerSpace_WithDiagrams es, byte[] bytes, bool replaceexisting) {
    if(replaceexisting) {
      // The instances listed are those of the first class in the type system, deleted from the end
      // of the list backwards.
      var cmodlr = es.TypeSystem.AllClasses[0];
      var list =
          es.Ocl.Evaluate(cmodlr.Name + ".AllInstances") as Eco.ObjectRepresentation.IObjectList;
      var counter = list.Count;
      for(int i = counter - 1; i >= 0; i--) {
        // Deleting can shrink the list, so indexes past its current end are skipped.
        if(i >= list.Count)
          continue;
        var o = list[i];
        // dont delte the singleton object
        if(o.UmlClass.Name == "ModlrSingleton")
          continue;
        if(!o.Deleted)
          o.Delete();
      }
    }
    var ms = new MemoryStream(bytes);
    ModlrFileHandler.LoadModlrFile(es, ms, true, doNotSetVersion: false);
  }

  public byte[] SaveModlrBytes(EcoModelLayerSpace_WithDiagrams es) {
    // The file handler saves to a path, so a temporary file carries the bytes and is deleted after
    // reading.
    var temp = Path.GetTempFileName();
    ModlrFileHandler.SaveModlrFile(es, temp, true, true, false);
    var bytes = File.ReadAllBytes(temp);
    File.Delete(temp);
    return bytes;
  }
}
}
