using System;
using System.Runtime.CompilerServices;
using System.Transactions;
using DapperExtensions;
using LicenseBase.Db.Model;
using LicenseBase.DotNetBridge;
using LicenseBase.JSON.Action;
using LicenseBase.Util;
using LicenseBase.Util.Logging;
using Microsoft.CSharp.RuntimeBinder;
using Newtonsoft.Json;
using OnlineBase;
using OnlineBase.Configuration;
using OnlineBase.Converter;
using OnlineBase.Db.Action;
using OnlineBase.Factory;
using OnlineBase.JSON;
using OnlineBase.JSON.Action;
using OnlineBase.Util;
using OnlineBase.Util.Logging;
using Postal;
using JsonConvert = Newtonsoft.Json.JsonConvert;

namespace LicenseBase.Db.Action
{
    public partial class MailAction
	{
		
	}
}
