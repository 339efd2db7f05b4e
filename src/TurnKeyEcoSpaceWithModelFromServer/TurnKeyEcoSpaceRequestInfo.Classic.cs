/*
 * Adds the database ID, user name, session ID and remote IP to the base MVC request information as
 * public writable fields.
 */
using Eco.ObjectRepresentation;
using System.Data.SqlClient;
using System.Data.OleDb;
using System.Data.Odbc;
using System.Data.Common;
using Eco.UmlRt;
using Eco.Services;

namespace TurnKeyEcoSpaceWithModelFromServer
{
	public class TurnKeyEcoSpaceRequestInfo : Eco.MVC.EcoSpaceRequestInfo
	{
		public string databaseID;
		public string UserName;
		public string SessionID;
		public string RemoteIP;
	}
}
