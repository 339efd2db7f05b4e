/*
 * Exports the first grid-shown detail of a view-model class as one XML string, and runs the view
 * model's search with given text. GetFirstGridAsXmlString reads the view model's data as XML
 * without running actions, then wraps a column description and that grid's rows in a root element.
 * SearchOrWriteTabSepData stores the text in the vSeekParam OCL variable, runs the search action
 * and then empties the variable again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Eco.ModelLayer;
using Eco.Support;
using Eco.ViewModel.Runtime;
using String = System.String;

namespace StreamingAppLogic
{
    public static class ExcelFirstGridLogic
    {
        public static string GetFirstGridAsXmlString(VMClass vmc)
        {
            // The method returns inside the loop, so only the first grid column is exported; when
            // no column qualifies the result is "<root/>".
            foreach (ViewModelColumn vmcolumnWithSomethingDetail in vmc.ViewModelClass.Columns)
            {
                if (vmcolumnWithSomethingDetail.DetailAssociation != null && vmcolumnWithSomethingDetail.DetailAssociation.DisplayAsGrid)
                {
                    Dictionary<string, string> inc;
                    XDocument xmlData = ViewModelXMLUtils.GetDataAsXml_DoNotExecuteAnyActions(vmcolumnWithSomethingDetail.ViewModelClass.ViewModel.EcoSpace, vmcolumnWithSomethingDetail.ViewModelClass.ViewModel.RootObject, vmcolumnWithSomethingDetail.ViewModelClass.ViewModel.GetIExternalVariableList(), vmcolumnWithSomethingDetail.ViewModelClass.Name, out inc);
                    // Rows come from the root's direct child named after the column; when that
                    // child is missing the data section stays empty.
                    XElement gridelement = xmlData.Root.Element(vmcolumnWithSomethingDetail.Name); //get the list

                    StringBuilder sb = new StringBuilder();
                    sb.Append("<root>"); //xlsexport of root not optimal for several tables..
                    sb.Append("<meta>");

                    if (vmcolumnWithSomethingDetail.DetailAssociation != null)
                        foreach (var col in vmcolumnWithSomethingDetail.DetailAssociation.Columns)
                        {
                            // Columns that are detail associations themselves get no meta entry.
                            if (col.DetailAssociation == null)
                            {
                                string datatype = "";
                                // datatype stays empty unless ModelInfo, Type_ and ObjectType are
                                // all set.
                                if (col.ModelInfo != null && col.ModelInfo.Type_ != null && col.ModelInfo.Type_.ObjectType != null)
                                    datatype =
                                        Eco.Support.TypeSupport.StripNullable(col.ModelInfo.Type_.ObjectType)
                                            .Name;
                                // Names and presentation strings are escaped, so a quote in
                                // either one keeps the XML well formed.
                                sb.AppendLine("<column name='" + System.Security.SecurityElement.Escape(col.Name) + "' presentation='" + System.Security.SecurityElement.Escape(col.PresentationString) + "' datatype='" + datatype + "'/>");
                            }
                        }
                    sb.Append("</meta>");
                    sb.Append("<data>");
                    // An element with no child elements is treated the same as a missing one.
                    if (gridelement != null && gridelement.Elements().Count() > 0)
                    {
                        sb.AppendLine(gridelement.ToString());
                    }
                    sb.Append("</data>");
                    sb.Append("</root>");
                    return sb.ToString();
                }
            }
            return "<root/>"; //nothing found
        }

        internal static void SearchOrWriteTabSepData(VMClass vmclass, bool operationiswrite, string data)
        {
            List<object> actualparameters = new List<object>();
            if (!operationiswrite)
            {
                // For a search, outer whitespace is cut and line breaks become semicolons:
                // "A\r\nB\r\n" gives "A;B". Writes pass data unchanged.
                data = data.Trim().Replace("\r\n", ";");
            }

            vmclass.ViewModelClass.ViewModel.SetOclVariableValueFromName("vSeekParam", data);
            //support wildcard
            if (vmclass.ViewModelClass.ViewModel.GetOclVariableValueFromName("vSeekParamWildcard") != null)
                vmclass.ViewModelClass.ViewModel.SetOclVariableValueFromName("vSeekParamWildcard", data);


            vmclass.ViewModelClass.ViewModel.ExecuteSearchAction(false); //false=no renew

            //set it back so we do not look for the same stuff over and over
            vmclass.ViewModelClass.ViewModel.SetOclVariableValueFromName("vSeekParam", "");
        }
    }
}
