/*
 * A placeholder object for one row of a view model class at design time. It has empty ids, no
 * actions and a row index of 0. It hands out column data holders built from the class's column
 * definitions, and the holders for each column are shared across all such objects.
 */
using Eco.ViewModel.Runtime;
using MDriven.SharedInterfaces.WebAssembly;
using System;
using System.Collections.Generic;

namespace StreaminAppCoreWebApp.Controllers
{

    public class VMObjectForModelIndependantDesign : MDriven.SharedInterfaces.WebAssembly.IVMClassObject
    {

        ViewModelClass _ViewModelClass;

        public VMObjectForModelIndependantDesign(ViewModelClass ViewModelClass)
        {
            _ViewModelClass = ViewModelClass;
        }

        public string IdForVMClassObject
        {
            get
            {
                return "";
            }
        }

        public string IdForObject
        {
            get
            {
                return "";
            }
        }

        public string NameForVMClass
        {
            get
            {
                return _ViewModelClass.Name;
            }
        }

        public string AsString => throw new NotImplementedException();

        public bool HasActions
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Always 0; assigned values are discarded.
        /// </summary>
        public int VolatileGridRowIndex
        {
            get
            {
                return 0;
            }

            set
            {
            }
        }


        /// <summary>
        /// An unknown column name gets a holder with only empty values. A known column gets the
        /// holder cached in its SpawnedArtifacts under "CompDataHolder", so every placeholder row
        /// for that class shares one holder per column. If that key holds some other type, the
        /// as-cast gives null and null is returned.
        /// </summary>
        public IComponentDataHolder Column(string name)
        {
            var col = _ViewModelClass.ColumnFromName(name);

            if (col == null)
            {
                return new DummyDesignComponentDataHolder();
            }
            else
            {
                if (col.DetailAssociation != null || col.ColumnUsedForPickList)
                {
                }

                ServerSideCompHoldForModelIndependantDesign compDataHolder = null;
                if (col.SpawnedArtifacts.TryGetValue("CompDataHolder", out var o))
                {
                    compDataHolder = o as ServerSideCompHoldForModelIndependantDesign;
                }
                else
                {
                    compDataHolder = new ServerSideCompHoldForModelIndependantDesign(col);
                    col.SpawnedArtifacts.Add("CompDataHolder", compDataHolder);
                }

                return compDataHolder;
            }


        }

        public ICollection<string> ColumnNames()
        {
            throw new NotImplementedException();
        }

        public void Execute(string actionName, bool wasctrlheld)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Goes through Column, so an unknown column name gives the empty list of the dummy holder.
        /// </summary>
        public ICollection<IVMClassObject> GetNestingList(string column)
        {
            return Column(column).NestingList;
        }
    }

}
