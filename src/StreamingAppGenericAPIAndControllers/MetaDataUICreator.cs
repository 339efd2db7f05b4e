/*
 * Builds an XML description of a view model's layout by serving as the callback target of the view
 * model runtime. Each UI callback appends a control element, carrying position, spans, label and
 * tagged values, to whichever element currently collects controls. That collector starts as the
 * document root. It is swapped to a nested in-place popup or tree-level element while the runtime
 * creator walks the child columns, then restored in a finally block. FinalizeUI adds global
 * settings, the view model's tagged values, row height and column width to the root, and GetAsXml
 * returns the document.
 */
using System.Xml.Linq;
using Eco.Handles;
using Eco.ObjectRepresentation;
using Eco.UmlRt;
using Eco.ViewModel.Runtime;
using Eco.Services;
using System;

namespace StreamingAppGenericAPIAndControllers
{
    public class MetaDataUICreator : IViewDataCreator, IViewUICreator
    {
        /// <summary>
        /// One document per instance, and every callback adds to it, so an instance describes a
        /// single view model.
        /// </summary>
        private XDocument _xml;
        /// <summary>
        /// Current parent for new controls; always the root or an element nested inside it.
        /// </summary>
        private XElement _XElementToCatchControls;
        /// <summary>
        /// When null, in-place popups and tree levels get their own control element but no nested
        /// children.
        /// </summary>
        ViewModelRTCreator _viewModelRTCreator; //can be null

        public MetaDataUICreator(ViewModelRTCreator viewModelRTCreator)
        {
            _xml = XDocument.Parse(@"<root/>");
            _XElementToCatchControls = _xml.Root;
            _viewModelRTCreator = viewModelRTCreator;
        }

        public bool ReadOnly
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// The execute delegate is not kept; only the button's layout is described.
        /// </summary>
        public void Action(ViewModelColumn vcol, System.Action onExecute)
        {
            var b = DoControl(vcol, "button");
            b.Add(new XAttribute("supresslabel", true));           
        }

        public void InPlacePopup(ViewModelColumn vcol)
        {
            var v = DoControl(vcol, "inplacepopup");
            v.Add(new XAttribute("supresslabel", true));

            if(!(_viewModelRTCreator is null))
            {
                // Saves the current collector so the popup's columns land inside ipp, and the
                // finally block restores it even if iteration throws.
                var b = _XElementToCatchControls;
                var ipp = new XElement("inplacepopup");
                _XElementToCatchControls = ipp;
                try
                {
                    _viewModelRTCreator.IterateForInPlacePopup(this, vcol);
                    // ipp is attached only after iteration finishes; if it throws, the popup
                    // control stays in the tree with no nested element.
                    v.Add(ipp);
                }
                finally
                {
                    _XElementToCatchControls = b;
                }
            }
        }

        /// <summary>
        /// The element is attached to the collector before tagged values and group-box changes are
        /// applied, so those later edits show up in the attached element.
        /// </summary>
        private XElement DoControl(ViewModelColumn vcol, string ctype)
        {
            var c = new XElement("control");
            c.Add(new XAttribute("type", ctype));
            c.Add(new XAttribute("owner", vcol.ViewModelClass.RuntimeName));
            c.Add(new XAttribute("name", vcol.RuntimeName));
            // Carries the name of the current variable of the column's owning class, next to the
            // owner class name.
            c.Add(new XAttribute("root", vcol.ViewModelClass.NameOfCurrentVariable_Runtime()));
            c.Add(new XAttribute("label", vcol.PresentationString));
            c.Add(new XAttribute("labelspan", vcol.PresentationStringColSpan));            
            c.Add(new XAttribute("colspan", vcol.ColSpan));
            c.Add(new XAttribute("rowspan", vcol.RowSpan));
            c.Add(new XAttribute("x", vcol.XPos));
            c.Add(new XAttribute("y", vcol.YPos));
            if (vcol.ContentOverride)
            {
                 c.Add(new XAttribute("contentoverride", true));
            }
            if (vcol.GetActionRenderedBy() != null) {
                c.Add(new XAttribute("actionRenderedBy", vcol.GetActionRenderedBy().RuntimeName));
            }
            if (vcol.GetRendersAction() != null)
            {
                c.Add(new XAttribute("rendersAction", vcol.GetRendersAction().RuntimeName));
            }
            _XElementToCatchControls.Add(c);

            AddTaggedValues(vcol.TaggedValues, c);

            // A group box keeps its position attributes but has its type rewritten: a column
            // reaching here through SimpleUIFor as "textbox" leaves as "groupbox". It also gets an
            // id that member controls refer to through IncludeInGroupBox.
            if (vcol.IsGroupBox)
            {
                c.Add(new XAttribute("IsGroupBox", vcol.IsGroupBox));
                c.Attribute("type").Value = "groupbox";
                c.Add(new XAttribute("id", vcol.Identity));
            }
            if(!String.IsNullOrEmpty(vcol.IncludeInGroupBox_Id))
            {
                c.Add(new XAttribute("IncludeInGroupBox", vcol.IncludeInGroupBox_Id));
            }

            return c;
        }

        public void AddViewModelAction(ViewModelClass vclass, ViewModelColumn vcol)
        {
        }

        public void AddViewModelColumn(ViewModelClass vclass, ViewModelColumn vcol)
        {
        }

        public void Combobox(ViewModelColumn vcol)
        {
            var c = DoControl(vcol, "combobox");
            // With no pick list column, both picklist and displaymember are empty strings rather
            // than missing attributes.
            c.Add(new XAttribute("picklist", vcol.ColumnForPickList != null ? vcol.ColumnForPickList.RuntimeName : ""));
            string displaymember = "";
            // The display member is the first column of the pick list's detail association, so a
            // detail with columns Name and Code shows Name.
            if (vcol.ColumnForPickList != null && vcol.ColumnForPickList.DetailAssociation != null && vcol.ColumnForPickList.DetailAssociation.Columns.Count > 0)
            {
                displaymember = vcol.ColumnForPickList.DetailAssociation.Columns[0].RuntimeName;
            }
            c.Add(new XAttribute("displaymember", displaymember));
        }

        public void ConnectMasterDetail(ViewModelClass vclassMaster, ViewModelClass vclassDetail)
        {
        }

        public RootedHandle CreateHandle(ViewModel vm, string name)
        {
            return null;
        }

        /// <summary>
        /// Meant to run after all controls have been added. The gs elements are appended on every
        /// call, while RowHeight and ColWidth are overwritten.
        /// </summary>
        public void FinalizeUI(ViewModel vm)
        {
            AddGlobalSettings(vm);
            AddTaggedValues(vm.TaggedValues, _xml.Root);
            _xml.Root.SetAttributeValue("RowHeight", vm.RowHeight.ToString());
            _xml.Root.SetAttributeValue("ColWidth", vm.ColWidth.ToString());
        }

        /// <summary>
        /// The grid control is built from the class root column and gets both the root column's and
        /// the class's tagged values. Its child controls carry only type, name, label and grid
        /// colspan, with no x or y.
        /// </summary>
        public void GridFor(ViewModelClass vclass)
        {
            var c = DoControl(vclass.RootColumn, "grid");
            c.Add(new XAttribute("nesting", vclass.RuntimeName));
            AddTaggedValues(vclass.TaggedValues, c);
            foreach (var item in vclass.Columns)
            {
                // Actions, association columns and pick-list-backed columns are left out of the
                // grid's child list.
                if (item.IsAction || item.DetailAssociation != null || item.PickListForColumn != null)
                {
                    continue;
                }
                var ci = new XElement("control");
                ci.Add(new XAttribute("type", GetTypestringFromCol(item)));
                ci.Add(new XAttribute("name", item.RuntimeName));
                ci.Add(new XAttribute("label", item.PresentationString));
                ci.Add(new XAttribute("colspan", item.ColSpanWhenInGrid));
                c.Add(ci);
                AddTaggedValues(item.TaggedValues, ci);
            }
        }

        public void NeedNewTreeBuildingData(ViewModelClass vclass)
        {
            if(!(_viewModelRTCreator is null))
            {
                // The tree-level control goes into the current collector, then becomes the
                // collector for the columns of this level until the finally block restores it.
                var t = DoControl(vclass.RootColumn, "treebuildernestinglevel");
                var b = _XElementToCatchControls;
                _XElementToCatchControls = t;
                try
                {
                    ViewModelRTCreator.IterateColumnsFromLevel(this, vclass);
                }
                finally
                {
                    _XElementToCatchControls = b;
                }
            }
        }

        private void AddGlobalSettings(ViewModel vm)
        {
            // The timeout element is built first but appended last, after any other gs elements.
            var turnkeyTimeOut = TurnKeyEcoSpaceWithModelFromServer.TurnkeySettingFromFile.TurnKeySetting_TurnkeyTimeoutMinutes;
            var gsTurnkeyTimeout = new XElement("gs");
            gsTurnkeyTimeout.Add(new XAttribute("name", "TurnkeyTimeoutMinutes"));
            gsTurnkeyTimeout.Add(new XAttribute("value", turnkeyTimeOut));

            var ecoservice = EcoServiceHelper.GetEcoService<IMDrivenMiscSettings>(vm.EcoServiceProvider);
            // Without the misc settings service only the timeout setting is written.
            if(!(ecoservice is null))
            {
                var gsCenteredPopUp = new XElement("gs");
                gsCenteredPopUp.Add(new XAttribute("name", "GlobalCenteredPopUp"));
                gsCenteredPopUp.Add(new XAttribute("value", ecoservice.GlobalCenteredPopUp));
                _xml.Root.Add(gsCenteredPopUp);

                var gsNavigateOnDoubleClick = new XElement("gs");
                gsNavigateOnDoubleClick.Add(new XAttribute("name", "GlobalNavigateOnDoubleClickWithoutMenu"));
                gsNavigateOnDoubleClick.Add(new XAttribute("value", ecoservice.GlobalNavigateOnDoubleClickWithoutMenu));
                _xml.Root.Add(gsNavigateOnDoubleClick);

                var gsReadOnlyModeUseSaveAndLock = new XElement("gs");
                gsReadOnlyModeUseSaveAndLock.Add(new XAttribute("name", "GlobalReadOnlyModeUseSaveAndLock"));
                gsReadOnlyModeUseSaveAndLock.Add(new XAttribute("value", ecoservice.GlobalReadOnlyModeUseSaveAndLock));
                _xml.Root.Add(gsReadOnlyModeUseSaveAndLock);
                if (vm.EcoSpace is DefaultEcoSpace)
                {
                    var gsModalOfferOpenStandalone = new XElement("gs");
                    gsModalOfferOpenStandalone.Add(new XAttribute("name", "GlobalModalOfferOpenStandalone"));
                    gsModalOfferOpenStandalone.Add(new XAttribute("value", (vm.EcoSpace as DefaultEcoSpace).GlobalModalOfferOpenStandalone));
                    _xml.Root.Add(gsModalOfferOpenStandalone);

                    // Import is shown by default. When the space limits it to a tagged value, it
                    // shows only if the view model has GlobalSeekerGridShowImport set true, since
                    // a missing tag reads as false.
                    bool showImport = true;
                    if((vm.EcoSpace as DefaultEcoSpace).GlobalSeekerGridShowImportOnlyONTV)
                    {
                        showImport = vm.TaggedValues.ValueForTagBoolean("GlobalSeekerGridShowImport",false);
                    }
                    var gsSeekerGridShowImport = new XElement("gs");
                    gsSeekerGridShowImport.Add(new XAttribute("name", "GlobalSeekerGridShowImport"));
                    gsSeekerGridShowImport.Add(new XAttribute("value", showImport));
                    _xml.Root.Add(gsSeekerGridShowImport);
                }
            }
            _xml.Root.Add(gsTurnkeyTimeout);
        }

        private void AddTaggedValues(ITaggedValueCollection tvs, XElement c)
        {
            foreach (ITaggedValue item in tvs)
            {
                // Tags whose value is null or empty are not written.
                if (!string.IsNullOrEmpty(item.Value))
                {
                    var ctv = new XElement("tv");
                    ctv.Add(new XAttribute("tag", item.Tag));
                    ctv.Add(new XAttribute("value", item.Value));
                    c.Add(ctv);
                }
            }
        }

        public void PrepareDisplayGrid(ViewModel vm)
        {
        }

        public void SetExpressionOnHandle(string exp, ViewModelClass vclass)
        {
        }

        public string GetTypestringFromCol(ViewModelColumn vcol)
        {
            string type = "textbox";            
            // Nullable types are unwrapped first, so bool? maps to checkbox just like bool; any
            // type not listed stays textbox.
            var rt = vcol.GetNonNullableResultType();
            if (rt == typeof(bool))
                type = "checkbox";
            if (rt == typeof(DateTime))
                type = "datetime";
            if (rt == typeof(byte[]))
                type = "image";
            return type;
        }

        public void SimpleUIFor(ViewModelColumn vcol)
        {
            var c = DoControl(vcol, GetTypestringFromCol(vcol));
            // Only static columns get the attribute; other columns leave it out rather than
            // writing false.
            if (vcol.IsStatic)
                c.Add(new XAttribute("static", true));

        }

        /// <summary>
        /// Returns the live document, so later callbacks still change what the caller holds.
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
