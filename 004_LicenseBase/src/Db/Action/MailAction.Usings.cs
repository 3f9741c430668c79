using System;
using System.Runtime.CompilerServices;
using System.Transactions;
using DapperExtensions;
using LicenseBase.Db.Model;
using Microsoft.CSharp.RuntimeBinder;
using Newtonsoft.Json;
using OnlineBase;
using OnlineBase.Converter;
using OnlineBase.JSON;
using Postal;
using JsonConvert = Newtonsoft.Json.JsonConvert;

namespace LicenseBase.Db.Action
{
    public partial class MailAction
	{
		
	}
}
