/*
 * Builds an XML description of a view model's UI. Each UI callback, such as SimpleUIFor, Combobox
 * or GridFor, builds a control element with its position, spans, label and tagged values, and
 * appends it to whichever element currently catches controls. That target starts as the root.
 * InPlacePopup and NeedNewTreeBuildingData swap it for a nested element while they iterate, then
 * restore it in finally. FinalizeUI adds global settings, view-level tagged values and size
 * attributes to the root, and GetAsXml hands out the document.
 */
using System;
using System.Xml.Linq;
using AppCompleteGeneric;
using Eco.Handles;
using Eco.ModelLayer;
using Eco.ModelService;
using Eco.ViewModel.Runtime;
using Eco.Views.EcoServices;
using Eco.Services;
using TurnKeyEcoSpaceWithModelFromServer;

namespace StreamingAppGenericAPIAndControllers
{
    /// <summary>
    /// This is the base implementation of a Helper class for the TurnKey WebAPIs that create XML.
    /// </summary>
    public class MetaDataUICreator : IViewDataCreator, IViewUICreator
    {
        /// <summary>
        /// Single output document; every control ends up somewhere beneath its root.
        /// </summary>
        private XDocument _xml;
        /// <summary>
        /// Element that DoControl appends new controls to; the root by default, or a nested element
        /// while a popup or tree level is iterated.
        /// </summary>
        private XElement _XElementToCatchControls;
        /// <summary>
        /// May be null; then InPlacePopup emits only its outer control and NeedNewTreeBuildingData
        /// emits nothing.
        /// </summary>
        private ViewModelRTCreator _viewModelRTCreator;

        public MetaDataUICreator(ViewModelRTCreator viewModelRTCreator)
        {
            _xml = XDocument.Parse("<root/>");
            _XElementToCatchControls = _xml.Root;
            _viewModelRTCreator = viewModelRTCreator;
        }

        public bool ReadOnly
        {
            get { return false; }
        }

        public void Action(ViewModelColumn vcol, Action onExecute)
        {
            var el = DoControl(vcol, "button");
            el.Add(new XAttribute("supresslabel", true));
        }

        public void InPlacePopup(ViewModelColumn vcol)
        {
            var el = DoControl(vcol, "inplacepopup");
            el.Add(new XAttribute("supresslabel", true));
            if (_viewModelRTCreator != null)
            {
                // Redirect the catch target to a fresh inplacepopup element while the popup's
                // columns are iterated, and restore it in finally so a throwing iteration cannot
                // leave later controls nested. The popup element is attached to the outer control
                // only if iteration succeeds.
                var xstore = _XElementToCatchControls;
                var inplacepopup = new XElement("inplacepopup");
                _XElementToCatchControls = inplacepopup;
                try
                {
                    _viewModelRTCreator.IterateForInPlacePopup(this, vcol);

                    el.Add(inplacepopup);
                }
                finally
                {
                    _XElementToCatchControls = xstore;
                }
            }
        }

        /// <summary>
        /// Builds the common control element, appends it to the current catch target and returns it
        /// so callers can add type-specific attributes. A group box keeps the other attributes but
        /// has its type overwritten to groupbox and gets an id, which other controls point to
        /// through IncludeInGroupBox.
        /// </summary>
        private XElement DoControl(ViewModelColumn vcol, string ctype)
        {
            XElement ret = new XElement("control");
            ret.Add(new XAttribute("type", ctype));
            ret.Add(new XAttribute("owner", vcol.ViewModelClass.RuntimeName));
            ret.Add(new XAttribute("name", vcol.RuntimeName));
            ret.Add(new XAttribute("root", vcol.ViewModelClass.NameOfCurrentVariable_Runtime()));
            ret.Add(new XAttribute("label", vcol.PresentationString));
            ret.Add(new XAttribute("labelspan", vcol.PresentationStringColSpan));
            ret.Add(new XAttribute("colspan", vcol.ColSpan));
            ret.Add(new XAttribute("rowspan", vcol.RowSpan));
            ret.Add(new XAttribute("x", vcol.XPos));
            ret.Add(new XAttribute("y", vcol.YPos));

            if (vcol.ContentOverride)
            {
                ret.Add(new XAttribute("contentoverride", true));
            }

            if (vcol.GetActionRenderedBy() != null)
            {
                ret.Add(new XAttribute("actionRenderedBy", vcol.GetActionRenderedBy().RuntimeName));
            }

            if (vcol.GetRendersAction() != null)
            {
                ret.Add(new XAttribute("rendersAction", vcol.GetRendersAction().RuntimeName));
            }

            // Attached before tagged values and group-box data; the element is live, so those
            // later additions still appear in the document.
            this._XElementToCatchControls.Add(ret);
            AddTaggedValues(vcol.TaggedValues, ret);

            if (vcol.IsGroupBox)
            {
                ret.Add(new XAttribute("IsGroupBox", vcol.IsGroupBox));
                ret.Attribute("type").Value = "groupbox";
                ret.Add(new XAttribute("id", vcol.Identity));
            }
            if (!String.IsNullOrEmpty(vcol.IncludeInGroupBox_Id))
            {
                ret.Add(new XAttribute("IncludeInGroupBox", vcol.IncludeInGroupBox_Id));
            }
            return ret;
        }

        public void AddViewModelAction(ViewModelClass vclass, ViewModelColumn vcol)
        {
        }

        public void AddViewModelColumn(ViewModelClass vclass, ViewModelColumn vcol)
        {
        }

        public void Combobox(ViewModelColumn vcol)
        {
            var el = DoControl(vcol, "combobox");
            // With no pick-list column the picklist attribute is present but empty.
            el.Add(new XAttribute("picklist", vcol.ColumnForPickList != null ? vcol.ColumnForPickList.RuntimeName : ""));
            var displaymember = "";
            // The display member is the first column of the pick-list column's detail association;
            // with no association or no columns it stays empty.
            if (vcol.ColumnForPickList != null && vcol.ColumnForPickList.DetailAssociation != null &&
                vcol.ColumnForPickList.DetailAssociation.Columns.Count > 0)
            {
                displaymember = vcol.ColumnForPickList.DetailAssociation.Columns[0].RuntimeName;
            }
            el.Add(new XAttribute("displaymember", displaymember));
        }

        public void ConnectMasterDetail(ViewModelClass vclassMaster, ViewModelClass vclassDetail)
        {
        }

        public RootedHandle CreateHandle(ViewModel vm, string name)
        {
            return null;
        }

        /// <summary>
        /// SetAttributeValue replaces earlier RowHeight and ColWidth values, but a second call
        /// would add the gs and tv elements again.
        /// </summary>
        public void FinalizeUI(ViewModel vm)
        {
            AddGlobalSettings(vm);
            AddTaggedValues(vm.TaggedValues, _xml.Root);
            _xml.Root.SetAttributeValue("RowHeight", vm.RowHeight.ToString());
            _xml.Root.SetAttributeValue("ColWidth", vm.ColWidth.ToString());
        }

        /// <summary>
        /// Emits a grid for the class's root column, then one cell per column that is not an
        /// action, has no detail association and has no PickListForColumn. Cells go straight into
        /// the grid element rather than the catch target, and they use ColSpanWhenInGrid instead of
        /// the layout spans.
        /// </summary>
        public void GridFor(ViewModelClass vclass)
        {
            var el = DoControl(vclass.RootColumn, "grid");
            el.Add(new XAttribute("nesting", vclass.RuntimeName));
            AddTaggedValues(vclass.TaggedValues, el);
            foreach (var vcol in vclass.Columns)
            {
                if (!vcol.IsAction && vcol.DetailAssociation == null && vcol.PickListForColumn == null)
                {
                    XElement cell = new XElement("control");
                    cell.Add(new XAttribute("type", GetTypestringFromCol(vcol)));
                    cell.Add(new XAttribute("name", vcol.RuntimeName));
                    cell.Add(new XAttribute("label", vcol.PresentationString));
                    cell.Add(new XAttribute("colspan", vcol.ColSpanWhenInGrid));

                    el.Add(cell);
                    AddTaggedValues(vcol.TaggedValues, cell);
                }
            }
        }

        /// <summary>
        /// Makes the tree level control the catch target while the static IterateColumnsFromLevel
        /// runs, so that level's columns nest inside it. The instance creator is only checked for
        /// null here.
        /// </summary>
        public void NeedNewTreeBuildingData(ViewModelClass vclass)
        {
            if (_viewModelRTCreator != null)
            {
                var el = DoControl(vclass.RootColumn, "treebuildernestinglevel");
                var xstore = _XElementToCatchControls;
                _XElementToCatchControls = el;
                try
                {
                    ViewModelRTCreator.IterateColumnsFromLevel(this, vclass);
                }
                finally
                {
                    _XElementToCatchControls = xstore;
                }
            }
        }

        /// <summary>
        /// Appends gs name/value elements to the root. The MDriven settings appear only when the
        /// IMDrivenMiscSettings service is found, and the two EcoSpace-based ones only for a
        /// DefaultEcoSpace. The timeout element is built first but appended last, so it is always
        /// present and always the final gs.
        /// </summary>
        private void AddGlobalSettings(ViewModel vm)
        {
            //first the traditional TurnKey GlobalSettings
            int globalsetting_TurnkeyTimeoutMinutes =
                TurnkeySettingFromFile.TurnKeySetting_TurnkeyTimeoutMinutes;

            XElement gsTurnkeyTimeout = new XElement("gs");
            gsTurnkeyTimeout.Add(new XAttribute("name", "TurnkeyTimeoutMinutes"));
            gsTurnkeyTimeout.Add(new XAttribute("value", globalsetting_TurnkeyTimeoutMinutes));

            //now the MDriven specific, IMDrivenMiscSettings

            IMDrivenMiscSettings mDrivenMiscSettings =
                 EcoServiceHelper.GetEcoService<IMDrivenMiscSettings>(vm.EcoServiceProvider);

            if (mDrivenMiscSettings != null)
            {
                //GlobalCenteredPopUp
                XElement gsCenteredPopUp = new XElement("gs");
                gsCenteredPopUp.Add(new XAttribute("name", "GlobalCenteredPopUp"));
                gsCenteredPopUp.Add(new XAttribute("value", mDrivenMiscSettings.GlobalCenteredPopUp));
                _xml.Root.Add(gsCenteredPopUp);

                //GlobalNavigateOnDoubleClickWithoutMenu
                XElement gsNavigateOnDoubleClick = new XElement("gs");
                gsNavigateOnDoubleClick.Add(new XAttribute("name", "GlobalNavigateOnDoubleClickWithoutMenu"));
                gsNavigateOnDoubleClick.Add(new XAttribute("value", mDrivenMiscSettings.GlobalNavigateOnDoubleClickWithoutMenu));
                _xml.Root.Add(gsNavigateOnDoubleClick);

                //GlobalReadOnlyModeUseSaveAndLock
                XElement gsReadOnlyModeUseSaveAndLock = new XElement("gs");
                gsReadOnlyModeUseSaveAndLock.Add(new XAttribute("name", "GlobalReadOnlyModeUseSaveAndLock"));
                gsReadOnlyModeUseSaveAndLock.Add(new XAttribute("value", mDrivenMiscSettings.GlobalReadOnlyModeUseSaveAndLock));
                _xml.Root.Add(gsReadOnlyModeUseSaveAndLock);

                //GlobalModalOfferOpenStandalone  	
                if (vm.EcoSpace is DefaultEcoSpace)
                {
                    XElement gsModalOfferOpenStandalone = new XElement("gs");
                    gsModalOfferOpenStandalone.Add(new XAttribute("name", "GlobalModalOfferOpenStandalone"));
                    gsModalOfferOpenStandalone.Add(new XAttribute("value", ((DefaultEcoSpace)vm.EcoSpace).GlobalModalOfferOpenStandalone));
                    _xml.Root.Add(gsModalOfferOpenStandalone);

                    //GlobalSeekerGridShowImport
                    bool showImport = true;
                    // When this EcoSpace flag is set, the view's GlobalSeekerGridShowImport tag
                    // decides, and it defaults to false. With the flag set and the tag absent the
                    // result is false; with the flag clear it is true whatever the tag says.
                    if (((DefaultEcoSpace)vm.EcoSpace).GlobalSeekerGridShowImportOnlyONTV)
                    {
                        showImport = vm.TaggedValues.ValueForTagBoolean("GlobalSeekerGridShowImport", false);
                    }

                    XElement gsSeekerGridShowImport = new XElement("gs");
                    gsSeekerGridShowImport.Add(new XAttribute("name", "GlobalSeekerGridShowImport"));
                    gsSeekerGridShowImport.Add(new XAttribute("value", showImport));
                    _xml.Root.Add(gsSeekerGridShowImport);
                }
            }

            _xml.Root.Add(gsTurnkeyTimeout);
        }

        private void AddTaggedValues(Eco.UmlRt.ITaggedValueCollection tvs, XElement c)
        {
            foreach (Eco.UmlRt.ITaggedValue tv in tvs)
            {
                // Tags with null or empty values produce no tv element.
                if (!string.IsNullOrEmpty(tv.Value))
                {
                    XElement tve = new XElement("tv");
                    tve.Add(new XAttribute("tag", tv.Tag));
                    tve.Add(new XAttribute("value", tv.Value));
                    c.Add(tve);
                }
            }
        }

        public void PrepareDisplayGrid(ViewModel vm)
        {
        }

        public void SetExpressionOnHandle(string exp, ViewModelClass vclass)
        {
        }

        /// <summary>
        /// Maps the column's non-nullable result type to a control type: bool gives checkbox,
        /// DateTime gives datetime, byte[] gives image, and anything else, such as string or int,
        /// gives textbox.
        /// </summary>
        public string GetTypestringFromCol(ViewModelColumn vcol)
        {
            var type = "textbox";
            var res = vcol.GetNonNullableResultType();
            if (res == typeof(bool))
                type = "checkbox";
            else if (res == typeof(DateTime))
                type = "datetime";
            else if (res == typeof(byte[]))
                type = "image";

            return type;
        }

        public void SimpleUIFor(ViewModelColumn vcol)
        {
            var el = DoControl(vcol, GetTypestringFromCol(vcol));
            if (vcol.IsStatic)
                el.Add(new XAttribute("static", true));
        }

        /// <summary>
        /// Returns the live document, not a copy, so it is complete only after FinalizeUI has run.
        /// </summary>
        internal XDocument GetAsXml()
        {
            return _xml;
        }

        public bool GetIsPreview()
        {
            return false;
        }
    }
}
