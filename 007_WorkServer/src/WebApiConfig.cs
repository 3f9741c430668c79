/*
 * Startup wiring for the work server. It sets DapperExtensions to map classes to pluralized table
 * names, and installs this project's WorkServer as the implementation StorageBase reaches through
 * WorkServerInstance.
 */
using System.Web;
using System.Web.Routing;
using DapperExtensions;
using DapperExtensions.Mapper;
using DapperExtensions.Sql;
using Dapper;
using OnlineBase.Db;
using OnlineBase.Converter;
using OnlineBase.Model;
using StorageBase.Db.Model;
using WorkServer.Db.Action;
using WorkServer.Notify;
using WorkServer.WorkServerInterface;

namespace WorkServer
{
	public static class WebApiConfig
	{
		public static void Register(RouteCollection routes)
		{
			DapperExtensions.DapperExtensions.DefaultMapper = typeof (PluralizedAutoClassMapper<>);
			StorageBase.WorkServerInterface.WorkServerInstance.WorkServer = new WorkServer.WorkServerInterface.WorkServer();
		}
	}
}
