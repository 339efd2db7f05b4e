/*
 * A design-time data holder for one view model column. It gives UI components labels, styles and
 * sample nesting rows without any real data. Presentation values are read from the wrapped
 * ViewModelColumn. Value properties return fixed empty or default results, and their setters
 * discard what is assigned. A null column gives empty strings and an empty nesting list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Eco.ViewModel.Runtime;
using MDriven.SharedInterfaces.WebAssembly;

namespace StreaminAppCoreWebApp.Controllers
{
    public class ServerSideCompHoldForModelIndependantDesign : MDriven.SharedInterfaces.WebAssembly.IComponentDataHolder
    {
        /// <summary>
        /// May be null; DummyDesignComponentDataHolder passes null.
        /// </summary>
        ViewModelColumn _vmc;
        public ServerSideCompHoldForModelIndependantDesign(ViewModelColumn vmc)
        {
            _vmc = vmc;
        }



        public object Value { get => null; set { } }

        /// <summary>
        /// Returns three placeholder rows so a nested grid has rows to draw. The first row reuses
        /// the detail class's CurrencyHandle when it is an IVMClassObject, without storing a new
        /// one back. The other two rows are always new objects. This branch needs a column that has
        /// a DetailAssociation.
        /// </summary>
        public ICollection<IVMClassObject> NestingList
        {
            get
            {

                if (_vmc == null)
                    return new List<MDriven.SharedInterfaces.WebAssembly.IVMClassObject>();
                else
                {

                    var vc = _vmc.DetailAssociation;
                    var dummy = vc.CurrencyHandle as IVMClassObject;
                    if (dummy == null)
                        dummy = new VMObjectForModelIndependantDesign(_vmc.DetailAssociation);

                    var col = new List<MDriven.SharedInterfaces.WebAssembly.IVMClassObject>();
                    col.Add(dummy);
                    col.Add(new VMObjectForModelIndependantDesign(_vmc.DetailAssociation));
                    col.Add(new VMObjectForModelIndependantDesign(_vmc.DetailAssociation));

                    return col;
                }
            }
        }

        public IQueryable<IVMClassObject> NestingListAsQueryable
        {
            get
            {
                return NestingList.AsQueryable();
            }
        }

        public string Label
        {
            get
            {
                if (_vmc == null)
                    return "";
                else
                    return _vmc.PresentationString;
            }
        }

        public bool Visibility { get { return true; } }

        public bool ReadOnly { get { return false; } }

        /// <summary>
        /// StyleRef wins over StyleDesign. Example: StyleRef "Warn" returns "Warn" whatever
        /// StyleDesign holds, while an empty StyleRef falls back to StyleDesign.
        /// </summary>
        public string Style
        {
            get
            {
                if (_vmc == null)
                    return "";
                else if (!String.IsNullOrEmpty(_vmc.StyleRef))
                    return _vmc.StyleRef;
                else
                    return _vmc.StyleDesign;
            }
        }

        public string HelperText { get { return ""; } set { } }

        public string Placeholder { get { return ""; } set { } }

        /// <summary>
        /// Null when there is no column or owning class, or when the owner's CurrencyHandle is not
        /// an IVMClassObject.
        /// </summary>
        public IVMClassObject Owner { get { return _vmc?.OwningDisplayClass?.CurrencyHandle as IVMClassObject; } }

        public string ErrorText { get { return ""; } set { } }

        /// <summary>
        /// Only a column whose name starts with "PCStyle_" and that has a non-empty StyleRef shows
        /// that StyleRef as its value. Every other column reads as "".
        /// </summary>
        public string ValueAsString
        {
            get
            {
                if (_vmc != null)
                    if (_vmc.Name.StartsWith("PCStyle_"))
                        if (!String.IsNullOrEmpty(_vmc.StyleRef))
                            return _vmc.StyleRef;

                return "";
            }
            set { }
        }

        public string AsIdWhenCombo { get { return ""; } set { } }

        public int? ValueAsInt { get { return null; } set { } }

        public double? ValueAsDouble { get { return null; } set { } }

        public DateTime? ValueAsDateTime { get { return null; } set { } }

        public bool ValueAsBool { get { return false; } set { } }

        /// <summary>
        /// Returns false, not null, so it always reads as a definite value.
        /// </summary>
        public bool? ValueAsBoolNullable { get { return false; } set { } }

        public string ValueAsExpectedImageUrl { get { return ""; } }

        public string ValueAsBlobDownloadLink { get { return ""; } }

        /// <summary>
        /// The same constant for every instance and every read.
        /// </summary>
        public string Checksum { get { return "DESIGN_CS"; } }

        public T GetValue<T>()
        {
            throw new NotImplementedException();
        }

        public void SignalInvalidateFromUI()
        {
        }

        public void SubscribeTo(Action callbackOnNotify)
        {
        }
    }
}
