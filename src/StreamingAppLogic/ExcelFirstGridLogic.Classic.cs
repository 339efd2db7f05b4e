/*
 * Turns a view model into XML for spreadsheet use and feeds search text into a view model's seek
 * variables. GetFirstGridAsXmlString finds the first column whose detail association is shown as a
 * grid and fetches the view model's data as XML without running actions. It writes a root element
 * with a meta section describing the detail columns that are not sub-grids and a data section
 * holding that column's element. SearchOrWriteTabSepData sets vSeekParam, and vSeekParamWildcard
 * when it reads non-null, runs the search action and then clears vSeekParam.
 */
using Eco.Support;
using Eco.ObjectRepresentation;
using Eco.Framework;

using System;
using System.Collections.Generic;
using System.Linq;
using AppCompleteGeneric.EcoSpace;
using Eco.Add_On.Pluggability.ServerCommands;
using Eco.MVC;
using Eco.ViewModel.Runtime;
using MDrivenServer;
using TurnkeyInterfaces;
using Eco.BusinessHandles;
using AppCompleteGeneric.Model;
using Eco.Add_On.Pluggability.Converters.eTasks;
using AppCompleteGenericCommon.APIGlobal;
using System.Transactions;
using System.Xml;
using Eco.XMLUtil;
using Eco.XPath;
using Eco.Support.Internal;

namespace StreamingAppLogic
{
	public static class ExcelFirstGridLogic
	{
		public static string GetFirstGridAsXmlString(Eco.ViewModel.Runtime.VMClass vmc)
		{
			// Only the first grid-shown detail column is exported; the method returns inside the
			// loop.
			foreach (Eco.ViewModel.Runtime.ViewModelColumn column in vmc.ViewModelClass.Columns)
			{
				if ((column.DetailAssociation != null) && (column.DetailAssociation.DisplayAsGrid))
				{
                    //do this just once
                    Dictionary<string, string> subArrayAssignments;
                    // The data is fetched without executing actions, and its root holds one
                    // element per column name.
                    var xdocByIds = Eco.ViewModel.Runtime.ViewModelXMLUtils.GetDataAsXml_DoNotExecuteAnyActions(
                        column.ViewModelClass.ViewModel.EcoSpace, 
                        column.ViewModelClass.ViewModel.RootObject, 
                        column.ViewModelClass.ViewModel.GetIExternalVariableList(),
                        column.ViewModelClass.Name, out subArrayAssignments);

                    //get the column with lookupvalues in position
                    System.Xml.Linq.XElement node = xdocByIds.Root.Element(column.Name);

                    System.Text.StringBuilder sb = new System.Text.StringBuilder();
					sb.Append("<root>");

                    sb.Append("<meta>");
                    if (column.DetailAssociation != null)
                    {
                        foreach (var dcolumn in column.DetailAssociation.Columns)
                        {
                            // Columns that are themselves detail grids are left out of the meta
                            // section.
                            if (dcolumn.DetailAssociation != null)
                            {
                                //no support for sub-grids
                            }
                            else
                            {
                                string s = "";
                                // Nullable wrappers are removed, so a nullable int gives "Int32".
                                // Without model type info the datatype stays empty.
                                if (dcolumn.ModelInfo != null && dcolumn.ModelInfo.Type_ != null && dcolumn.ModelInfo.Type_.ObjectType != null)
                                    s = Eco.Support.TypeSupport.StripNullable(dcolumn.ModelInfo.Type_.ObjectType).Name;
                                // Escape also converts apostrophes, so names containing ' cannot
                                // break the quoted attributes. Example: <column name='Amount'
                                // presentation='Amount' datatype='Decimal'/>.
                                sb.AppendLine("<column name='"+System.Security.SecurityElement.Escape(dcolumn.Name)+ "' presentation='"+System.Security.SecurityElement.Escape(dcolumn.PresentationString) + "' datatype='" + s + "'/>");
								}
						}
                    }
                    sb.Append("</meta>");

                    sb.Append("<data>");
                    // The grid's element is written only when it has child elements; otherwise the
                    // data section stays empty.
                    if (node != null && node.Elements().Count() > 0)
                    {
                        //write current detail element contents
                        sb.AppendLine(node.ToString());
                    }
                    sb.Append("</data>");

                    sb.Append("</root>");
                    
                    // The result looks like <root><meta>…</meta><data>…</data></root>.
                    return sb.ToString();

				}
			}

			// Returned when the view model has no grid-shown detail column.
			return "<root/>";
		}

		internal static void SearchOrWriteTabSepData(Eco.ViewModel.Runtime.VMClass vmclass, bool operationiswrite, string data)
		{
			List<object> args = new List<object>();

            if (!operationiswrite)
            {
                // For searches, line breaks become separators, so "a\r\nb\r\n" is trimmed and
                // turns into "a;b". Data being written is passed unchanged.
                data = data.Trim().Replace("\r\n", ";");
            }
			vmclass.ViewModelClass.ViewModel.SetOclVariableValueFromName("vSeekParam",data);

            // The wildcard variable is set only when reading it returns non-null.
            if(vmclass.ViewModelClass.ViewModel.GetOclVariableValueFromName("vSeekParamWildcard") != null)
                vmclass.ViewModelClass.ViewModel.SetOclVariableValueFromName("vSeekParamWildcard", data);

            vmclass.ViewModelClass.ViewModel.ExecuteSearchAction(false);

            // vSeekParam is reset to empty after the search.
            vmclass.ViewModelClass.ViewModel.SetOclVariableValueFromName("vSeekParam", "");
		}

    }
}
