/*
 * Reads and writes the license database through Dapper calls on the Connection inherited from
 * DatabaseBase. It covers users, customers, licenses and their seats (UserLicenses rows),
 * payments, properties, settings, invites, sign-ups and login records. Methods pick a SQL text,
 * pass any values in an anonymous object whose property names match the @ names in the SQL, and
 * map rows to model types, taking the first row for single lookups. Current asks the base class
 * for a context stored under a key and keeps it in a [ThreadStatic] field, so each thread has its
 * own slot. Sorted lists insert a column chosen by GetSortString into the SQL text, because ORDER
 * BY cannot take a column name as a parameter.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Dapper;
using OnlineBase.Db;
using OnlineBase.Models;
using LicenseBase.Db.Model;
using System.Data.SqlClient;
using Microsoft.AspNet.Identity;
using System.Collections.Concurrent;
using OnlineBase.JSON;
using DapperExtensions;

namespace LicenseBase.Db
{
    /// <summary>
    /// Holds no state beyond the per-thread slot. Each method runs one statement and opens no
    /// transaction, so a sequence of calls such as deleting seats and then a license is not
    /// grouped.
    /// </summary>
    public class LicenseContext : DatabaseBase<LicenseContext>
    {

        /// <summary>
        /// Connection string name used by the parameterless constructor. It is a mutable static, so
        /// assigning it affects only contexts created afterwards.
        /// </summary>
        public static string ConnectionStringName = "name=LicenseConnection";

        private static readonly string SQLGetUserById = "SELECT * FROM [Users] WHERE [Id]=@Id";
        private static readonly string SQLGetFailedLoginAttemptByTempGuid = "SELECT * FROM [FailedLoginAttempts] WHERE [RetrievalGuid]=@guid";
        private static readonly string SQLGetLicenseById = "SELECT * FROM [Licenses] WHERE [Id]=@id";
        private static readonly string SQLGetPropertyByLicenseidAndName = "SELECT * FROM [LicenseProperties] WHERE [License_Id]=@licenseid AND [Type]=@type";
        private static readonly string SQLGetCustomerById = "SELECT * FROM [Customers] WHERE [Id]=@id";
        private static readonly string SQLGetUserLicenseByUserId = "SELECT * FROM [UserLicenses] WHERE User_Id=@userid";
        private static readonly string SQLGetLicenseByCustomerid = "SELECT * FROM [Licenses] WHERE [Customer_Id]=@id";
        /// <summary>
        /// Removes one seat, identified by the pair of license and user, not by the seat's own Id.
        /// </summary>
        private static readonly string SQLDeleteUserLicense = "DELETE FROM [UserLicenses] WHERE [License_Id]=@licenseid AND [User_Id]=@userid";
        private static readonly string SQLDeleteLicense = "DELETE FROM [Licenses] WHERE [Id]=@licenseid";
        private static readonly string SQLDeleteBlaclistedEmail = "DELETE FROM [BlacklistedEmails] WHERE [Id]=@id";
        private static readonly string SQLGetBlacklistedEmails = "SELECT * FROM [BlacklistedEmails]";
        private static readonly string SQLGetLicensePropertiesByLicenseid = "SELECT * FROM [LicenseProperties] WHERE [License_Id]=@licenseid";
        private static readonly string SQLDeleteLicenseProperty = "DELETE FROM [LicenseProperties] WHERE [Id]=@licensepropid";
        private static readonly string SQLGetUsers = "WITH cte AS (SELECT *, ROW_NUMBER () OVER (ORDER BY @sort) AS rn FROM [Users]) SELECT * FROM cte WHERE rn BETWEEN @from AND @to";
        private static readonly string SQLGetAllUsersSort = "SELECT * FROM [Users] ORDER BY @sort";
        /// <summary>
        /// Same paging scheme as SQLGetUsers, applied to Customers; the rn column comes back with
        /// each row.
        /// </summary>
        private static readonly string SQLGetCustomers = "WITH cte AS (SELECT *, ROW_NUMBER () OVER (ORDER BY @sort) AS rn FROM [Customers]) SELECT * FROM cte WHERE rn BETWEEN @from AND @to";
        private static readonly string SQLGetAllCustomersSort = "SELECT * FROM [Customers] ORDER BY @sort";


        /// <summary>
        /// [ThreadStatic] gives every thread its own copy of this field. The field starts as null
        /// on each thread, so one thread never sees a context stored by another.
        /// </summary>
        [ThreadStatic]
        private static LicenseContext _current;
        public static LicenseContext Current
        {
            // Passes the base class a key, this thread's field and a factory that builds a context
            // from ConnectionStringName.
            get { return GetCurrent("_LicenseDBContext", ref _current, () => new LicenseContext()); }
        }

        public static void ResetConnection()
        {
            // Uses the same key and field as Current, so the base class acts on the context that
            // Current handed out.
            ResetConnection("_LicenseDBContext", ref _current);
        }

        /// <summary>
        /// Uses whatever ConnectionStringName holds at construction time.
        /// </summary>
        public LicenseContext() : base(ConnectionStringName)
        {

        }

        /// <summary>
        /// Lets a caller supply another connection string; it is passed to the base class
        /// unchanged.
        /// </summary>
        public LicenseContext(string connectionstring)
            : base(connectionstring)
        {

        }

        #region Applications
        public Application GetApplication(int Id)
        {
            const string sqlstatement = @"SELECT * FROM [Applications] WHERE [Id]=@id";

            // FirstOrDefault yields null when no application has this id.
            return Connection.Query<Application>(sqlstatement, new { id = Id }).FirstOrDefault();
        }

        public IEnumerable<Application> GetApplications()
        {
            const string sqlstatement = @"SELECT * FROM [Applications]";

            // Returns every application, with no ORDER BY, so the row order is not fixed.
            return Connection.Query<Application>(sqlstatement);
        }

        public string GetApplicationName(int id)
        {
            const string sqlstatement = @"SELECT [Name] FROM [Applications] WHERE [Id]=@id";
            // Reads only the Name column; returns null for an unknown id. GetAppName below runs
            // the same lookup.
            return Connection.Query<string>(sqlstatement, new { id = id }).FirstOrDefault();
        }


        #region Payments

        public IEnumerable<Payment> GetPayments()
        {
            const string sqlstatement = @"SELECT * FROM [Payments]";

            return Connection.Query<Payment>(sqlstatement);
        }

        public IEnumerable<Payment> GetCustomerPayments(Guid licenseid)
        {
            // Lists the license's payments, newest Date first.
            const string sqlstatement = @"SELECT * FROM [Payments] WHERE [License_Id]=@licenseid ORDER BY [Date] DESC";
            return Connection.Query<Payment>(sqlstatement, new { licenseid = licenseid });
        }
        #endregion

        #region Customers
        public int GetCustomerUserCount(Guid customerid)
        {
            // Counts only enabled users (DisableDate NULL). GetUserCountOnCustomer counts disabled
            // users too.
            const string sqlstatement = @"SELECT COUNT(*) FROM [Users] WHERE [Customer_Id]=@customerid AND [DisableDate] IS NULL";
            return Connection.Query<int>(sqlstatement, new { customerid = customerid }).FirstOrDefault();
        }

        public IEnumerable<int> GetCustomerApps(Guid Customer_Id)
        {
            const string sqlstatement = @"SELECT [ApplicationId] FROM [Licenses] WHERE [Customer_Id]=@customerid";
            // Returns one entry per license, so an application the customer holds twice appears
            // twice.
            return Connection.Query<int>(sqlstatement, new { customerid = Customer_Id });
        }

        public Guid? GetCustomerIdByEmailDomain(string domain)
        {
            const string sqlstatement = @"SELECT [CustomerId] FROM [EmailDomains] WHERE [Domain]=@domain";
            // Reading into Guid? makes a missing domain return null rather than Guid.Empty.
            return Connection.Query<Guid?>(sqlstatement, new { domain = domain }).FirstOrDefault();
        }

        public EmailDomain GetEmailDomainByCustomer(Guid customerid)
        {
            const string sqlstatement = @"SELECT * FROM [EmailDomains] WHERE [CustomerId]=@customerid";
            return Connection.Query<EmailDomain>(sqlstatement, new { customerid = customerid }).FirstOrDefault();
        }

        public Customer GetCustomerById(Guid id)
        {
            // Uses the shared SQLGetCustomerById text; returns null when the id is unknown.
            return Connection.Query<Customer>(SQLGetCustomerById, new { id = id }).FirstOrDefault();
        }
        public Customer[] GetCustomersByName(string name)
        {
            const string sqlstatement = @"SELECT * FROM [Customers] WHERE Name = @name";
            // Matches the name exactly. ToArray returns an empty array when nothing matches.
            return Connection.Query<Customer>(sqlstatement, new { name = name }).ToArray();
        }

        public IEnumerable<Customer> GetCustomers(int from, int to, string search, SortParam sort)
        {
            // The sea CTE gathers customers whose Name or Id contains the search text, plus
            // customers that own a license whose Key contains it. UNION drops duplicates, so a
            // customer matching several ways appears once. The cte CTE then numbers that set in
            // the chosen order for the inclusive from-to page.
            const string sqlstatement = @"WITH sea AS (SELECT * FROM [Customers] WHERE Name LIKE @search OR Id LIKE @search UNION (SELECT * FROM [Customers] WHERE [Id] IN (SELECT [Customer_Id] FROM [Licenses] WHERE [Key] LIKE @search))), cte AS (SELECT *, ROW_NUMBER () OVER (ORDER BY @sort) as rn FROM sea) SELECT * FROM cte WHERE rn BETWEEN @from AND @to";

            // @sort is swapped for GetSortString's column text before Dapper sees the SQL. The
            // search text is wrapped in %, so "ab" becomes "%ab%" and matches anywhere. A null
            // search becomes "%%", which matches every non-null value.
            return Connection.Query<Customer>(sqlstatement.Replace("@sort", GetSortString(sort)), new
            {
                from = from,
                to = to,
                search = "%" + search + "%"
            });
        }

        public IEnumerable<Customer> GetCustomers(int from, int to, SortParam sort)
        {
            // Returns an unfiltered page of customers in the chosen order.
            string query = SQLGetCustomers.Replace("@sort", GetSortString(sort));
            return Connection.Query<Customer>(query, new { from = from, to = to });
        }

        public IEnumerable<Customer> GetAllCustomers(string search, SortParam sort)
        {
            // Same matching as the paged search, minus the Id test. Returns all hits in one sorted
            // list.
            const string sqlstatement = @"SELECT * FROM [Customers] WHERE Name LIKE @search UNION (SELECT * FROM [Customers] WHERE [Id] IN (SELECT [Customer_Id] FROM [Licenses] WHERE [Key] LIKE @search)) ORDER BY @sort";

            return Connection.Query<Customer>(sqlstatement.Replace("@sort", GetSortString(sort)), new
            {
                search = "%" + search + "%"
            });
        }

        public IEnumerable<Customer> GetAllCustomers(SortParam sort)
        {
            // Returns every customer, sorted by the column GetSortString picks.
            string query = SQLGetAllCustomersSort.Replace("@sort", GetSortString(sort));
            return Connection.Query<Customer>(query);
        }

        public License GetLicenseBySubscriptionId(string subscriptionid)
        {
            // Finds the newest payment that carries the subscription id and returns that payment's
            // license. With no such payment the subquery is NULL and the result is null.
            const string sqlstatement = @"SELECT * FROM [Licenses] WHERE [Id]=(SELECT TOP 1 [License_Id] FROM [Payments] WHERE [SubscriptionId]=@subscriptionid ORDER BY Date DESC)";
            return Connection.Query<License>(sqlstatement, new { subscriptionid = subscriptionid }).FirstOrDefault();
        }

        

        public IEnumerable<Guid> GetUserIdsByCustomer(Guid customerid)
        {
            // Includes disabled users, unlike GetCustomerUserCount.
            const string sqlstatement = @"SELECT [Id] FROM [Users] WHERE [Customer_Id]=@customerid";
            return Connection.Query<Guid>(sqlstatement, new { customerid = customerid });
        }

        public IEnumerable<DbSimpleUser> GetAssociates(Guid customerid, Guid userid)
        {
            // Returns the other enabled users of the same customer, excluding userid itself,
            // ordered by Name.
            const string sqlstatement = @"SELECT * FROM [Users] WHERE Customer_Id=@customerid AND Id<>@userid AND [DisableDate] IS NULL ORDER BY [Name]";
            return Connection.Query<DbSimpleUser>(sqlstatement, new { customerid = customerid, userid = userid });
        }

        public string GetSubscriptionIdFromLicenseId(Guid licenseid)
        {
            // Returns the subscription of the license's newest payment; null when the license has
            // no payments.
            const string sqlstatement = @"SELECT TOP 1 [SubscriptionId] FROM [Payments] WHERE [License_Id]=@licenseid ORDER BY [Date] DESC";
            return Connection.Query<string>(sqlstatement, new { licenseid = licenseid }).FirstOrDefault();
        }

        public int GetApplicationIdByDemoFor(int id)
        {
            const string sqlstatement = @"SELECT [DemoId] FROM [Demo_Applications] WHERE [AppId]=@id";
            // Maps an application id to its demo id. Reading into int makes a missing row return
            // 0.
            return Connection.Query<int>(sqlstatement, new { id = id }).FirstOrDefault();
        }

        public Applications GetApplicationIdByDemo(Applications id)
        {
            const string sqlstatement = @"SELECT [AppId] FROM [Demo_Applications] WHERE [DemoId]=@id";
            // Reverse of GetApplicationIdByDemoFor: maps a demo id to its application id. A
            // missing row gives default(Applications).
            return Connection.Query<Applications>(sqlstatement, new { id = id }).FirstOrDefault();
        }

        public CBApplication GetCBApplicationByIdString(string productid)
        {
            // Checks both product id columns, so one string can find an application by its
            // ProductId or by its InternalProductId. If several rows match, only one is returned.
            const string sqlstatement = @"SELECT * FROM [CBApplications] WHERE [ProductId]=@productid OR [InternalProductId]=@productid";
            return Connection.Query<CBApplication>(sqlstatement, new { productid = productid }).FirstOrDefault();
        }

        public CBApplication GetCBApplicationById(int id)
        {
            const string sqlstatement = @"SELECT * FROM [CBApplications] WHERE [Id]=@id";
            // Looks up by the numeric Id; returns null when there is no such row.
            return Connection.Query<CBApplication>(sqlstatement, new { id = id }).FirstOrDefault();
        }

        public IEnumerable<DbUserWithAccess> GetUsersWithAccessByCustomer(Guid customerid)
        {
            // For each enabled user of the customer, counts that user's active, unexpired licenses
            // in two application groups: ids -2 or 25, and ids -1 or 10. A NULL ExpireDate counts
            // as unexpired. The counts land in HasMVOLicense and HasALTALIXLicense, so a value
            // above 0 means the user holds at least one such license.
            const string sqlstatement = @"SELECT *, (SELECT COUNT(*) FROM [Licenses] WHERE ([ApplicationId]=-2 OR [ApplicationId]=25) 
								AND [Id] IN (SELECT [License_Id] FROM [UserLicenses] WHERE [User_Id]=Users.Id) 
								AND ([ExpireDate] IS NULL OR [ExpireDate]>GETDATE()) AND [Active]=1) AS HasMVOLicense, 
								(SELECT COUNT(*) FROM [Licenses] WHERE ([ApplicationId]=-1 OR [ApplicationId]=10) 
								AND [Id] IN (SELECT [License_Id] FROM [UserLicenses] WHERE [User_Id]=Users.Id) 
								AND ([ExpireDate] IS NULL OR [ExpireDate]>GETDATE()) 
								AND [Active]=1) AS HasALTALIXLicense FROM Users WHERE Customer_Id=@customerid AND [DisableDate] IS NULL";
            return Connection.Query<DbUserWithAccess>(sqlstatement, new { customerid = customerid });
        }

        public IEnumerable<DbUser> GetUsersByCustomer(Guid customerid)
        {
            // Includes disabled users, ordered by Name.
            const string sqlstatement = @"SELECT * FROM [Users] WHERE Customer_Id=@customerid ORDER BY [Name]";
            return Connection.Query<DbUser>(sqlstatement, new { customerid = customerid });
        }

        public IEnumerable<DbUser> GetBelbeRelUsersWithSnabelA()
        {
            // In LIKE, "_" and "%" are wildcards, so this pattern requires "BelbeRel", any single
            // character, then text containing "/" followed by "@".
            const string sqlstatement = @"SELECT * FROM [Users] WHERE ExternalId LIKE 'BelbeRel.%/%@%'";
            return Connection.Query<DbUser>(sqlstatement);
        }

        public CBApplication GetUpgradedApplication(int id)
        {
            // Finds the application whose UpgradedBy points at id, skipping the row for id itself.
            const string sqlstatement = @"SELECT * FROM [CBApplications] WHERE [UpgradedBy]=@id AND [Id]<>@id";
            return Connection.Query<CBApplication>(sqlstatement, new { id = id }).FirstOrDefault();
        }

        public string GetCouponCode(string productid, int count)
        {
            // Picks the coupon with the largest Count threshold not above count. With thresholds
            // 5, 10 and 20 and count 12, it returns the code for 10. Below every threshold it
            // returns null.
            const string sqlstatement = @"SELECT TOP 1 [Code] FROM [Coupons] WHERE [Count]<=@count AND [ProductId]=@productid ORDER BY [Count] DESC";
            return Connection.Query<string>(sqlstatement, new { productid = productid, count = count }).FirstOrDefault();
        }

        public IEnumerable<DbUser> GetAdminsByCustomer(Guid customerid)
        {
            // Returns enabled admins only. GetCustomerAdmins below also returns disabled ones.
            const string sqlstatement = @"SELECT * FROM [Users] WHERE [Customer_Id]=@customerid AND [Admin]=1 AND [DisableDate] IS NULL";
            return Connection.Query<DbUser>(sqlstatement, new { customerid = customerid });
        }

        public IEnumerable<DbUser> GetAdminsByLicense(Guid licenseid)
        {
            // Returns admins holding a seat on the license, disabled ones included.
            const string sqlstatement = @"SELECT * FROM [Users] WHERE [Admin]=1 AND [Id] IN (SELECT [User_Id] FROM [UserLicenses] WHERE [License_Id]=@licenseid)";
            return Connection.Query<DbUser>(sqlstatement, new { licenseid = licenseid });
        }

        public IEnumerable<DbUserAdminWithPaidLicense> GetDbUserAdminWithPaidLicense()
        {
            // Lists the admins of customers that hold a license for application 10 or 25 expiring
            // in the future. The MVO and ALTALIX columns count that customer's such licenses. A NULL
            // ExpireDate does not count here, unlike in the access queries.
            string sqlstatement = @"SELECT Users.Name, Users.Email, Customers.Name AS 'CustomerName', " + Environment.NewLine;
            sqlstatement += @"(SELECT COUNT(*) FROM Licenses WHERE Customer_Id=Users.Customer_Id AND ExpireDate > GETDATE() AND ApplicationId=25) AS 'MVO'," + Environment.NewLine;
            sqlstatement += @"(SELECT COUNT(*) FROM Licenses WHERE Customer_Id=Users.Customer_Id AND ExpireDate > GETDATE() AND ApplicationId=10) AS 'ALTALIX'" + Environment.NewLine;
            sqlstatement += @"FROM Users LEFT JOIN Customers ON Users.Customer_Id=Customers.Id WHERE Admin=1 AND Customer_Id IN (SELECT Customer_Id FROM Licenses WHERE ExpireDate > GETDATE() AND (ApplicationId=10 OR ApplicationId=25))" + Environment.NewLine;
            return Connection.Query<DbUserAdminWithPaidLicense>(sqlstatement);
        }

        public IEnumerable<DbUser> GetUsersByLicenseNoAdmins(Guid licenseid)
        {
            // Returns enabled, non-admin seat holders. GetUsersOnLicenseNoAdmin also includes
            // disabled users.
            const string sqlstatement = @"SELECT * FROM [Users] WHERE [Id] IN (SELECT [User_Id] FROM [UserLicenses] WHERE [License_Id]=@licenseid) AND [Admin]=0 AND [DisableDate] IS NULL";
            return Connection.Query<DbUser>(sqlstatement, new { licenseid = licenseid });
        }

        public int GetCustomerCount()
        {
            const string sqlstatement = @"SELECT COUNT(*) FROM [Customers]";
            // COUNT(*) always yields exactly one row, so Single does not throw; an empty table
            // gives 0.
            return Connection.Query<int>(sqlstatement).Single();
        }

        public IEnumerable<Customer> GetCustomers5DaysExpire(Applications applicationid)
        {
            // Selects customers with a license for the application whose ExpireDate is before now
            // plus 5 days, already expired licenses included, and whose Notified value is below 1.
            // GETDATE()+5 adds days.
            const string sqlstatement = @"SELECT * FROM [Customers] WHERE 0<(SELECT COUNT(*) FROM [Licenses] WHERE [ExpireDate]<GETDATE()+5 AND [ApplicationId]=@applicationid AND [Customer_Id]=[Customers].[Id]) AND [Notified]<1";
            return Connection.Query<Customer>(sqlstatement, new { applicationid = applicationid });
        }

        public IEnumerable<Customer> GetCustomersWithExpiredLicensesInterval(int from, int to)
        {
            // Both bounds are exclusive day offsets from now. For example, from=0, to=30 selects
            // customers with a license expiring between now and 30 days ahead.
            const string sqlstatement = @"SELECT * FROM [Customers] WHERE [Id] IN (SELECT [Customer_Id] FROM [Licenses] WHERE [ExpireDate]>GETDATE()+@from AND [ExpireDate]<GETDATE()+@to)";
            return Connection.Query<Customer>(sqlstatement, new { from = from, to = to });
        }

        public IEnumerable<CustomerWithLicense> GetCustomerWithLicenseAndExpiredLicensesInterval(int from, int to)
        {
            // Returns every license of each customer that has at least one license in the window,
            // not only the licenses inside it. The left join adds the license's type 50 property
            // as License_Notify, or null when absent. More than one such property would repeat the
            // license row.
            string sqlstatement = @"select Customers.Id AS Customer_Id, Customers.Name, Customers.Notified, Licenses.Id AS License_Id, Licenses.ExpireDate, ";
            sqlstatement += @"Licenses.ApplicationId, Licenses.OfficePurchase, LicenseProperties.Value AS License_Notify ";
            sqlstatement += @"from Licenses inner join Customers on Licenses.Customer_Id=Customers.Id ";
            sqlstatement += @"left join LicenseProperties on Licenses.Id=LicenseProperties.License_Id and LicenseProperties.Type=50 ";
            sqlstatement += @"WHERE Customers.Id IN (SELECT [Customer_Id] FROM [Licenses] WHERE [ExpireDate]>GETDATE()+@from AND [ExpireDate]<GETDATE()+@to)";
            return Connection.Query<CustomerWithLicense>(sqlstatement, new { from = from, to = to });
        }



        public IEnumerable<Customer> GetDeletableALTALIXCustomers()
        {
            // Selects customers whose only license is for application 10 or -1, expired more than
            // 60 days ago and not an office purchase. The COUNT(*)=1 test excludes any customer
            // holding another license.
            string sqlstatement = @"SELECT * FROM Customers WHERE Id IN (select Customer_Id from Licenses AS res where" + Environment.NewLine;
            sqlstatement += @"ExpireDate<GETDATE()-60 AND (ApplicationId=10 OR ApplicationId=-1)" + Environment.NewLine;
            sqlstatement += @"AND 1=(SELECT Count(*) FROM Licenses where Customer_Id=res.Customer_Id)" + Environment.NewLine;
            sqlstatement += @"AND OfficePurchase=0)";
            return Connection.Query<Customer>(sqlstatement);
        }

        public IEnumerable<Customer> GetCustomersHasExpired(Applications applicationid)
        {
            // Like GetCustomers5DaysExpire, but for licenses already expired and with a Notified
            // threshold of 2. ResetCustomersNotified sets 0, which makes customers eligible for
            // both again.
            const string sqlstatement = @"SELECT * FROM [Customers] WHERE 0<(SELECT COUNT(*) FROM [Licenses] WHERE [ExpireDate]<GETDATE() AND [ApplicationId]=@applicationid AND [Customer_Id]=[Customers].[Id]) AND [Notified]<2";
            return Connection.Query<Customer>(sqlstatement, new { applicationid = applicationid });
        }

        public bool IsEmailUsedAsExternalLogin(string email)
        {
            // The CASE always produces one BIT row, so the result is a real true or false and
            // never relies on FirstOrDefault's default.
            const string sqlstatement = @"SELECT CASE WHEN EXISTS (SELECT * FROM [ExternalLogins] WHERE [Email]=@email) THEN CAST(1 AS BIT) ELSE CAST(0 AS BIT) END";
            return Connection.Query<bool>(sqlstatement, new { email = email }).FirstOrDefault();
        }

        public IEnumerable<DbUser> GetUsersOnLicenseNoAdmin(Guid licenseid)
        {
            // Includes disabled users, unlike GetUsersByLicenseNoAdmins.
            const string sqlstatement = @"SELECT * FROM [Users] WHERE [Id] IN (SELECT [User_Id] FROM [UserLicenses] WHERE [License_Id]=@licenseid) AND [Admin]=0";
            return Connection.Query<DbUser>(sqlstatement, new { licenseid = licenseid });
        }

        public IEnumerable<DbUser> GetUsersOnLicenseAdmin(Guid licenseid)
        {
            const string sqlstatement = @"SELECT * FROM [Users] WHERE [Id] IN (SELECT [User_Id] FROM [UserLicenses] WHERE [License_Id]=@licenseid) AND [Admin]=1";
            return Connection.Query<DbUser>(sqlstatement, new { licenseid = licenseid });
        }

        public IEnumerable<DbUser> GetCustomerAdmins(Guid customerid)
        {
            // Includes disabled admins, unlike GetAdminsByCustomer.
            const string sqlstatement = @"SELECT * FROM [Users] WHERE [Customer_Id]=@customerid AND [Admin]=1";
            return Connection.Query<DbUser>(sqlstatement, new { customerid = customerid });
        }

        public IEnumerable<CustomerSetting> GetCustomerSettings(Guid customerId)
        {
            const string sqlstatement = @"SELECT * FROM [CustomerSettings] WHERE [CustomerId]=@customerid";
            // Returns every stored setting row of the customer, in no fixed order.
            return Connection.Query<CustomerSetting>(sqlstatement, new { customerid = customerId });
        }

        public CustomerSetting GetCustomerSetting(Guid customerId, SettingsType type)
        {
            string sqlstatement = @"";

            return Connection.Query<CustomerSetting>(sqlstatement, new { customerid = customerId, type = type }).FirstOrDefault();
        }

        #endregion

        #region Licenses

        public void DeleteAllUserLicenses(Guid userid)
        {
            const string sqlstatement = @"DELETE FROM [UserLicenses] WHERE [User_Id]=@userid";

            // Removes every seat the user holds on any customer's licenses. DeleteUserLicenses
            // below runs the same statement.
            Connection.Execute(sqlstatement, new { userid = userid });
        }

        public int HasActiveLicense(Guid userid)
        {
            // Returns a count, not a flag: the number of the user's licenses that have not expired
            // or have no ExpireDate. Active is not checked, so a value above 0 means at least one
            // such license.
            const string sqlstatement = @"SELECT COUNT(*) FROM [Licenses] WHERE ([ExpireDate]>GETDATE() OR [ExpireDate] IS NULL) AND [Id] IN (SELECT [License_Id] FROM [UserLicenses] WHERE [User_Id]=@userid)";
            return Connection.Query<int>(sqlstatement, new { userid = userid }).FirstOrDefault();
        }

        public int HasAccessToApplication(Guid userid, MultiPropertyType prop)
        {
            // Unlike HasActiveLicense, this also requires Active=1. It also requires that the
            // license's application has an ApplicationProperties row of the given Type.
            const string sqlstatement = @"SELECT COUNT(*) FROM [Licenses] WHERE [Active]=1 AND ([ExpireDate]>GETDATE() OR [ExpireDate] IS NULL) AND [ApplicationId] IN (SELECT [ApplicationId] FROM [ApplicationProperties] WHERE [Type]=@prop) AND [Id] IN (SELECT [License_Id] FROM [UserLicenses] WHERE [User_Id]=@userid)";
            return Connection.Query<int>(sqlstatement, new { userid = userid, prop = prop }).FirstOrDefault();
        }

        public int GetUserCount()
        {
            const string sqlstatement = @"SELECT COUNT(*) FROM [Users]";
            // Counts every user, disabled ones included; a single COUNT row makes Single safe to
            // call.
            return Connection.Query<int>(sqlstatement).Single();
        }

        public int GetUserCountOnLicense(Guid licenseid)
        {
            // Counts the seats in use on the license. GetLicenseUsedCount runs the same query.
            const string sqlstatement = @"SELECT COUNT(*) FROM [UserLicenses] WHERE [License_Id]=@licenseid";
            return Connection.Query<int>(sqlstatement, new { licenseid = licenseid }).FirstOrDefault();
        }

        public int GetUserCountOnCustomer(Guid customerid)
        {
            const string sqlstatement = @"SELECT COUNT(*) FROM [Users] WHERE [Customer_Id]=@customerid";
            // Counts all of the customer's users, disabled ones included.
            return Connection.Query<int>(sqlstatement, new { customerid = customerid }).FirstOrDefault();
        }

        public IEnumerable<License> GetLicensesByUserId(Guid userid)
        {
            const string sqlstatement = @"SELECT * FROM [Licenses] WHERE [Id] IN (SELECT [License_Id] FROM [UserLicenses] WHERE [User_Id]=@userid)";
            // Returns every license the user holds a seat on, whatever its expiry or Active state.
            return Connection.Query<License>(sqlstatement, new { userid = userid });
        }

        public License GetLicenseByUserIdAndApplication(Guid userid, Applications applicationid)
        {
            const string sqlstatement = @"SELECT * FROM [Licenses] WHERE [ApplicationId]=@applicationid AND [Id] IN (SELECT [License_Id] FROM [UserLicenses] WHERE [User_Id]=@userid)";
            // When the user holds several licenses for that application, only one row is returned,
            // expired or not.
            return Connection.Query<License>(sqlstatement, new { userid = userid, applicationid = applicationid }).FirstOrDefault();
        }

        public License GetValidLicenseByUserIdAndApplication(Guid userid, Applications applicationid)
        {
            const string sqlstatement = @"SELECT * FROM [Licenses] WHERE [ApplicationId]=@applicationid AND [Id] IN (SELECT [License_Id] FROM [UserLicenses] WHERE [User_Id]=@userid) AND ([ExpireDate] IS NULL OR [ExpireDate]>GETDATE()) AND [Active]=1";
            // Valid means Active=1 and an ExpireDate that is NULL or in the future.
            return Connection.Query<License>(sqlstatement, new { userid = userid, applicationid = applicationid }).FirstOrDefault();
        }

        public DbUser GetUserByEmailAndCustomer(string email, Guid customerid)
        {
            const string sqlstatement = @"SELECT * FROM [Users] WHERE [Email]=@email AND [Customer_Id]=@customerid";
            // Matches the email exactly, and only within the given customer.
            return Connection.Query<DbUser>(sqlstatement, new { email = email, customerid = customerid }).FirstOrDefault();
        }

        public License GetValidLicenseByCustomerAndApplication(Guid customerid, Applications appid)
        {
            const string sqlstatement = @"SELECT * FROM [Licenses] WHERE [Customer_Id]=@customerid AND ([ExpireDate] IS NULL OR [ExpireDate]>GETDATE()) AND [Active]=1 AND [ApplicationId]=@appid";
            // Uses the same validity rule as GetValidLicenseByUserIdAndApplication, but looks up
            // by customer.
            return Connection.Query<License>(sqlstatement, new { customerid = customerid, appid = appid }).FirstOrDefault();

        }

        public void DeleteInvitesToUser(Guid userid)
        {
            // Same statement as DeleteAllUsersInvites.
            const string sqlstatement = @"DELETE FROM [InviteToCustomer] WHERE [User_Id]=@userid";

            Connection.Execute(sqlstatement, new { userid = userid });
        }

        public IEnumerable<License> GetCustomerLicenseNotOnUserByUserId(Guid userid)
        {
            // Returns licenses of the user's own customer that still have a free seat (Count above
            // the number of UserLicenses rows) and that the user does not already hold. Expiry and
            // Active are not checked.
            const string sqlstatement = @"SELECT * FROM [Licenses] WHERE [Customer_Id]=(SELECT [Customer_Id] FROM [Users] WHERE [Id]=@userid) AND [Count] > (SELECT COUNT(*) FROM [UserLicenses] WHERE [License_Id]=[Licenses].[Id]) AND [Id] NOT IN (SELECT [License_Id] FROM [UserLicenses] WHERE [User_Id]=@userid)";
            return Connection.Query<License>(sqlstatement, new { userid = userid });
        }

        public IEnumerable<License> GetAvailableCustomerLicenses(Guid customerid)
        {
            // The two UNION halves differ only in expiry: one takes a future ExpireDate, the other
            // no ExpireDate. Both require Count above the seats in use: Count 5 with 4 seats taken
            // qualifies, with 5 taken it does not.
            const string sqlstatement = @"SELECT * FROM [Licenses] WHERE [Customer_Id]=@customerid AND [ExpireDate] > GETDATE() AND [Count] > (SELECT COUNT(*) FROM [UserLicenses] WHERE [License_Id]=[Licenses].[Id]) UNION SELECT * FROM [Licenses] WHERE [Customer_Id]=@customerid AND [ExpireDate] IS NULL AND [Count] > (SELECT COUNT(*) FROM [UserLicenses] WHERE [License_Id]=[Licenses].[Id])";
            return Connection.Query<License>(sqlstatement, new { customerid = customerid });
        }

        public IEnumerable<DbUser> GetUsers(int from, int to, string search, SortParam sort)
        {
            // Searches Name, Email, the Email of any external login, and Customer_Id. The UNION
            // parts merge without duplicates before numbering and paging.
            const string sqlstatement = @"WITH sea AS (SELECT * FROM [Users] WHERE [Name] LIKE @search UNION SELECT * FROM [Users] WHERE [Email] LIKE @search OR [Id] IN (SELECT [UserId] FROM [ExternalLogins] WHERE [Email] LIKE @search) UNION SELECT * FROM [Users] WHERE [Customer_Id] LIKE @search), cte AS (SELECT *, ROW_NUMBER () OVER (ORDER BY @sort) as rn FROM sea) SELECT * FROM cte WHERE rn BETWEEN @from AND @to";

            // The search is wrapped in % the same way as in the customer search.
            return Connection.Query<DbUser>(sqlstatement.Replace("@sort", GetSortString(sort)), new
            {
                from = from,
                to = to,
                search = "%" + search + "%"
            });
        }

        public License GetlicenseByCustomerAndApplication(Guid customerid, Applications applicationid)
        {
            const string sqlstatement = @"SELECT * FROM [Licenses] WHERE [Customer_Id]=@customerid AND [ApplicationId]=@applicationid";
            // Ignores expiry and Active; when several licenses match, only one is returned.
            return Connection.Query<License>(sqlstatement, new { customerid = customerid, applicationid = applicationid }).FirstOrDefault();
        }

        public IEnumerable<License> GetNewBelbeRelLicenses(Guid latestscustomerid, Applications app)
        {
            // Selects licenses of customers created after the reference customer, for the given
            // application, whose Purpose is 'belberel'. When the reference id does not exist, the
            // subquery yields NULL and no rows are returned.
            const string sqlstatement = @"SELECT * FROM [Licenses] WHERE [Customer_Id] IN (SELECT [Id] FROM [Customers] WHERE [ApplicationId]=@app AND [CreateDate]>(SELECT [CreateDate] FROM [Customers] WHERE [Id]=@latestscustomerid) AND [Purpose]='belberel')";
            return Connection.Query<License>(sqlstatement, new { latestscustomerid = latestscustomerid, app = app });
        }

        public IEnumerable<License> GetLicensesByApplication(Applications app)
        {
            // Returns every license of the application, whatever its state.
            const string sqlstatement = @"SELECT * FROM [Licenses] WHERE [ApplicationId]=@app";
            return Connection.Query<License>(sqlstatement, new { app = app });
        }

        public IEnumerable<DbUser> GetUsers(int from, int to, SortParam sort)
        {
            // Returns an unfiltered page of users in the chosen order.
            string query = SQLGetUsers.Replace("@sort", GetSortString(sort));
            return Connection.Query<DbUser>(query, new { from = from, to = to });
        }

        public IEnumerable<DbUser> GetAllUsers(string search, SortParam sort)
        {
            // Unpaged search over Name and Email only; the ORDER BY applies to the whole UNION
            // result.
            const string sqlstatement = @"SELECT * FROM [Users] WHERE Name LIKE @search UNION SELECT * FROM [Users] WHERE Email LIKE @search ORDER BY @sort";

            return Connection.Query<DbUser>(sqlstatement.Replace("@sort", GetSortString(sort)), new
            {
                search = "%" + search + "%"
            });
        }

        public IEnumerable<DbUser> GetAllUsers(SortParam sort)
        {
            // Returns every user, sorted by the column GetSortString picks.
            string query = SQLGetAllUsersSort.Replace("@sort", GetSortString(sort));
            return Connection.Query<DbUser>(query);
        }

        public DbUserWithAccess GetUserWithAccessById(Guid userid)
        {
            // Single-user form of the access counts in GetUsersWithAccessByCustomer, without the
            // DisableDate filter.
            const string sqlstatement = @"SELECT *, (SELECT COUNT(*) FROM [Licenses] WHERE ([ApplicationId]=-2 OR [ApplicationId]=25) AND [Id] IN (SELECT [License_Id] FROM [UserLicenses] WHERE [User_Id]=Users.Id) AND ([ExpireDate] IS NULL OR [ExpireDate]>GETDATE()) AND [Active]=1) AS HasMVOLicense, (SELECT COUNT(*) FROM [Licenses] WHERE ([ApplicationId]=-1 OR [ApplicationId]=10) AND [Id] IN (SELECT [License_Id] FROM [UserLicenses] WHERE [User_Id]=Users.Id) AND ([ExpireDate] IS NULL OR [ExpireDate]>GETDATE()) AND [Active]=1) AS HasALTALIXLicense FROM Users WHERE [Id]=@userid";
            return Connection.Query<DbUserWithAccess>(sqlstatement, new { userid = userid }).FirstOrDefault();
        }

        public DbUser GetUserById(Guid id)
        {
            // Uses the shared SQLGetUserById text, whose @Id matches the Id property passed here.
            return Connection.Query<DbUser>(SQLGetUserById, new { Id = id }).FirstOrDefault();
        }

        public IEnumerable<DbUser> GetUserByDomainNotAssociatedWithCustomer(string domain, Guid customerid)
        {
            const string sqlstatement = @"SELECT * FROM [Users] WHERE [Email] LIKE @domain AND [Customer_Id]<>@customerid";
            return Connection.Query<DbUser>(sqlstatement, new { domain = "%@" + domain, customerid = customerid });
        }

        public DbUser GetUserByEmail(string email)
        {
            const string sqlstatement = @"SELECT * FROM [Users] WHERE [Email]=@Email";
            // Matches the email exactly; when several users share it, only one is returned.
            return Connection.Query<DbUser>(sqlstatement, new { Email = email }).FirstOrDefault();
        }

        public IEnumerable<DbUser> GetDisabledUsers(int? days)
        {
            // Negates the day count so DATEADD moves backwards: days=30 keeps users disabled more
            // than 30 days ago. A null days skips the date test via @days IS NULL and returns
            // every disabled user.
            if (days != null)
                days = days * -1;

            const string sqlstatement = @"SELECT * FROM [Users] WHERE [DisableDate] IS NOT NULL AND (@days IS NULL OR [DisableDate]<DATEADD(day, @days, GETDATE()))";
            return Connection.Query<DbUser>(sqlstatement, new { days = days });
        }

        public DbUser GetUserByExternalId(string externalId)
        {
            const string sqlstatement = @"SELECT * FROM [Users] WHERE [externalId]=@externalId";

            return Connection.Query<DbUser>(sqlstatement, new { externalId = externalId }).FirstOrDefault();
        }

        public DbUser GetUserByUserLicenseId(Guid userLicenseId)
        {
            // The subquery must yield at most one User_Id. A missing UserLicenses row gives NULL
            // and a null result.
            const string sqlstatement = @"SELECT * FROM [Users] WHERE Id=(SELECT [User_Id] FROM [UserLicenses] WHERE [Id]=@id)";
            return Connection.Query<DbUser>(sqlstatement, new { id = userLicenseId }).FirstOrDefault();
        }

        public void UpdateExternalId(Guid userId, string externalId)
        {
            const string sqlstatement = @"UPDATE [Users] SET ExternalId=@externalId WHERE Id=@userId";
            // Overwrites the stored external id. A missing user updates nothing and raises no
            // error.
            Connection.Execute(sqlstatement, new { externalId = externalId, userId = userId });
        }

        public DbUser GetUserByExternalEmail(string email)
        {
            // Expects at most one external login per email; more than one makes the scalar
            // subquery fail.
            const string sqlstatement = @"SELECT * FROM [Users] WHERE [Id]=(SELECT [UserId] FROM [ExternalLogins] WHERE [Email]=@email)";
            return Connection.Query<DbUser>(sqlstatement, new { email = email }).FirstOrDefault();
        }

        public ExternalLoginEntry GetExternalLogin(string loginProvider, string loginProviderKey)
        {
            const string sqlstatement = @"SELECT * FROM [ExternalLogins] WHERE [Provider]=@provider AND [ProviderKey]=@providerkey";
            // Identifies a login by provider and provider key together.
            return Connection.Query<ExternalLoginEntry>(sqlstatement, new { provider = loginProvider, providerkey = loginProviderKey }).FirstOrDefault();
        }

        public ExternalLoginEntry[] GetExternalLoginsByUser(Guid UserId)
        {
            const string sqlstatement = @"SELECT * FROM [ExternalLogins] WHERE [UserId]=@userid";
            // ToArray returns an empty array for a user with no external logins.
            return Connection.Query<ExternalLoginEntry>(sqlstatement, new { userid = UserId }).ToArray();
        }

        public ExternalLoginEntry GetExternalLogin(Guid UserId, string loginProvider)
        {
            const string sqlstatement = @"SELECT * FROM [ExternalLogins] WHERE [UserId]=@UserId AND [Provider]=@loginProvider";
            // Returns the user's login for one provider; null when the user has none there.
            return Connection.Query<ExternalLoginEntry>(sqlstatement, new { UserId = UserId, loginProvider = loginProvider }).FirstOrDefault();
        }

        public void DeleteUserLicenseFromCustomer(Guid customerid, Guid userid)
        {
            // Removes only the user's seats on licenses owned by customerid, leaving seats on
            // other customers' licenses.
            const string sqlstatement = @"DELETE FROM [UserLicenses] WHERE [User_Id]=@userid AND [License_Id] IN (SELECT [Id] FROM Licenses WHERE [Customer_Id]=@customerid)";
            Connection.Execute(sqlstatement, new { customerid = customerid, userid = userid });
        }


        public void DeleteUserLicense(Guid licenseid, Guid userid)
        {
            // Affects no rows when the seat does not exist.
            Connection.Execute(SQLDeleteUserLicense, new { licenseid = licenseid, userid = userid });
        }

        public IEnumerable<DbUser> DeleteExpiredInactiveUsers()
        {
            // Runs only a SELECT and returns users; it removes nothing itself. A user qualifies
            // when a license they hold has a type 100 property whose integer value is below the
            // days since their LastLogin, for example value 90 with a last login 100 days ago. A
            // NULL LastLogin makes DATEDIFF NULL, which excludes the user. A user who matches
            // through several licenses is returned once per match. The line starting with -- is an
            // SQL comment.
            const string sqlstatement = @"
									--SELECT Users.Id, Users.LastLogin, DATEDIFF(DAY, Users.LastLogin, GETDATE()) AS DaysSinceLogin from Users 
									SELECT Users.* from Users 
										LEFT JOIN UserLicenses ON Users.Id=UserLicenses.User_Id 
										LEFT JOIN Licenses ON Licenses.Id=UserLicenses.License_Id 
										LEFT JOIN LicenseProperties ON Licenses.Id=LicenseProperties.License_Id
									WHERE LicenseProperties.Type=100 AND CONVERT(INT, LicenseProperties.Value)<DATEDIFF(DAY, Users.LastLogin, GETDATE())";

            return Connection.Query<DbUser>(sqlstatement);
        }

        public IEnumerable<UserLicenseProperty> GetUserLicensePropertyByUserIdAndLicenseId(Guid userid, Guid licenseid)
        {
            // Expects one UserLicenses row per user and license; the scalar subquery fails when
            // there are more.
            const string sqlstatement = @"SELECT * FROM [UserLicenseProperties] WHERE [UserLicense_Id]=(SELECT [Id] FROM [UserLicenses] WHERE [License_Id]=@licenseid AND [User_Id]=@userid)";
            return Connection.Query<UserLicenseProperty>(sqlstatement, new { userid = userid, licenseid = licenseid });
        }

        public IEnumerable<UserSettingsResult> GetUserSettings(Guid userId)
        {
            // Builds one row per setting type and resolves the user's value by FetchType. Types 0,
            // 1 and 2 take the MAX, MIN and SUM of the user value, the customer value and the type
            // default, all cast to int. Type 3 takes the first non-null of user, customer and
            // default. Type 4 concatenates all three, treating NULL as empty. For example, user 5,
            // customer 3 and default 1 give 5, 1 and 9 for types 0, 1 and 2, and 5 for type 3. A
            // non-numeric value in types 0 to 2 makes the cast fail.
            string sqlstatement = @"SELECT Id AS Type, (SELECT CAST(MAX(Value) AS varchar) FROM (SELECT CAST(Value as int) AS Value FROM UserSettings WHERE Type=UserSettingTypes.Id AND UserId=@userid UNION ALL SELECT CAST(Value as int) AS Value FROM CustomerSettings WHERE Type=UserSettingTypes.Id AND CustomerId=(SELECT Customer_Id FROM Users WHERE Id=@userid) UNION ALL SELECT CAST(UserSettingTypes.DefaultValue as int) AS Value) s) AS Value from UserSettingTypes where FetchType=0 union all SELECT Id AS Type, (SELECT CAST(MIN(Value) AS VARCHAR) FROM (SELECT CAST(Value as int) AS Value FROM UserSettings WHERE Type=UserSettingTypes.Id AND UserId=@userid UNION ALL SELECT CAST(Value as int) AS Value FROM CustomerSettings WHERE Type=UserSettingTypes.Id AND CustomerId=(SELECT Customer_Id FROM Users WHERE Id=@userid) UNION ALL SELECT CAST(UserSettingTypes.DefaultValue as int) AS Value ) s) AS Value from UserSettingTypes where FetchType=1 union all SELECT Id AS Type, (SELECT CAST(SUM(Value) AS VARCHAR) FROM (SELECT CAST(Value as int) AS Value FROM UserSettings WHERE Type=UserSettingTypes.Id AND UserId=@userid UNION ALL SELECT CAST(Value as int) AS Value FROM CustomerSettings WHERE Type=UserSettingTypes.Id AND CustomerId=(SELECT Customer_Id FROM Users WHERE Id=@userid) UNION ALL SELECT CAST(UserSettingTypes.DefaultValue as int) AS Value) s) AS Value from UserSettingTypes where FetchType=2 union all SELECT Id AS Type, (SELECT COALESCE((SELECT Value from UserSettings WHERE UserId=@userid AND Type=UserSettingTypes.Id), (SELECT Value FROM CustomerSettings WHERE Type=UserSettingTypes.Id AND CustomerId=(SELECT Customer_Id FROM Users WHERE Id=@userid)), (SELECT UserSettingTypes.DefaultValue))) AS Value FROM UserSettingTypes WHERE FetchType=3 UNION ALL SELECT Id AS Type, (SELECT ISNULL((SELECT Value from UserSettings WHERE UserId=@userid AND Type=UserSettingTypes.Id), '') + ISNULL((SELECT Value FROM CustomerSettings WHERE Type=UserSettingTypes.Id AND CustomerId=(SELECT Customer_Id FROM Users WHERE Id=@userid)), '') + ISNULL((SELECT UserSettingTypes.DefaultValue), '') ) AS Value FROM UserSettingTypes WHERE FetchType=4 ORDER BY Id";

            return Connection.Query<UserSettingsResult>(sqlstatement
                , new
                {
                    userid = userId
                });
        }

        public void UpdateUserSetting(Guid userId, SettingsType type, string value)
        {
            // Updates the row when one exists for this user and type; otherwise inserts one with a
            // new id. The INSERT lists no columns, so it depends on the table's column order being
            // Id, Type, Value, UserId.
            const string sqlstatement = @"IF EXISTS (SELECT * FROM [UserSettings] WHERE UserId=@userid AND Type=@type) UPDATE [UserSettings] SET Value=@value WHERE UserId=@userid AND Type=@type ELSE INSERT INTO [UserSettings] VALUES (NEWID(), @type, @value, @userid)";

            Connection.Execute(sqlstatement
                , new
                {
                    userid = userId,
                    type = type,
                    value = value
                });

        }

        public void DeleteUserSetting(Guid userId, SettingsType type)
        {
            // Removes the user's own value only. GetUserSettings then falls back to the customer
            // value or the type default.
            const string sqlstatement = @"DELETE FROM [UserSettings] WHERE [UserId]=@userid AND [Type]=@type";

            Connection.Execute(sqlstatement, new
            {
                userid = userId,
                type = type
            });
        }

        public void DeleteUserLicenseProperty(Guid id)
        {
            // Deletes one user-license property by its Id.
            const string sqlstatement = @"DELETE FROM [UserLicenseProperties] WHERE [Id]=@id";

            Connection.Execute(sqlstatement, new { id = id });
        }

        public int? GetPropertySumOfType(Guid userid, MultiPropertyType type)
        {
            // Adds three sums for the given type over the user's unexpired licenses (ExpireDate in
            // the future or NULL). The sums cover the user's own UserLicenseProperties, the
            // LicenseProperties of those licenses, and the ApplicationProperties of their
            // applications; for example 2 + 3 + 5 gives 10. An application is counted once even
            // when two licenses share it, because it is matched with IN. With no matching rows
            // every SUM is NULL, so the result is null. Active is not checked.
            string sqlstatement = @"SELECT SUM(Value) AS Value FROM (SELECT SUM(CAST(Value as int)) AS Value FROM UserLicenseProperties WHERE Type=@type AND UserLicense_Id IN (SELECT Id FROM [UserLicenses] WHERE [User_Id]=@userid AND [License_Id] IN(SELECT [Id] FROM [Licenses] WHERE ([ExpireDate]>GETDATE() OR [ExpireDate] IS NULL) AND [Id] IN(SELECT [License_Id] FROM [UserLicenses] WHERE [User_Id]=@userid)))UNION ALL SELECT SUM(CAST(Value as int)) AS Value FROM LicenseProperties WHERE Type=@type AND License_Id IN (SELECT [License_Id] FROM [UserLicenses] WHERE [User_Id]=@userid AND [License_Id] IN(SELECT [Id] FROM [Licenses] WHERE ([ExpireDate]>GETDATE() OR [ExpireDate] IS NULL) AND [Id] IN(SELECT [License_Id] FROM [UserLicenses] WHERE [User_Id]=@userid)))UNION ALL SELECT SUM(CAST(Value as int)) AS Value FROM [ApplicationProperties] WHERE [Type]=@type AND [ApplicationId] IN(SELECT [ApplicationId] FROM [Licenses] WHERE [Id] IN (SELECT [License_Id] FROM [UserLicenses] WHERE [User_Id]=@userid AND [License_Id] IN(SELECT [Id] FROM [Licenses] WHERE ([ExpireDate]>GETDATE() OR [ExpireDate] IS NULL) AND [Id] IN(SELECT [License_Id] FROM [UserLicenses] WHERE [User_Id]=@userid))))) s";

            return Connection.Query<int?>(sqlstatement, new { userid = userid, type = type }).FirstOrDefault();
        }

        public int? GetSettingSumOfType(Guid userid, SettingsType type)
        {
            // Adds the user's setting values of this type to those of the user's customer; returns
            // null when neither has any.
            string sqlstatement = @"SELECT SUM(Value) AS Value FROM (SELECT SUM(CAST(Value as int)) AS Value FROM UserSettings WHERE Type=@type AND UserId=@userid UNION ALL SELECT SUM(CAST(Value as int)) AS Value FROM CustomerSettings WHERE Type=@type AND CustomerId=(SELECT Customer_Id FROM Users WHERE Id=@userid)) s";

            return Connection.Query<int?>(sqlstatement, new { userid = userid, type = type }).FirstOrDefault();
        }

        public int? GetSettingMaxOfType(Guid userid, SettingsType type)
        {
            // Takes the larger of the two per-source sums: user 4 and customer 7 give 7. Returns
            // null when neither exists.
            string sqlstatement = @"SELECT MAX(Value) AS Value FROM (SELECT SUM(CAST(Value as int)) AS Value FROM UserSettings WHERE Type=@type AND UserId=@userid UNION ALL SELECT SUM(CAST(Value as int)) AS Value FROM CustomerSettings WHERE Type=@type AND CustomerId=(SELECT Customer_Id FROM Users WHERE Id=@userid)) s";

            return Connection.Query<int?>(sqlstatement, new { userid = userid, type = type }).FirstOrDefault();
        }

        public void UpdateCustomerSetting(Guid customerId, SettingsType type, string value)
        {
            // Same upsert as UpdateUserSetting, but the positional INSERT relies on the column
            // order Id, CustomerId, Type, Value.
            const string sqlstatement = @"IF EXISTS (SELECT * FROM [CustomerSettings] WHERE CustomerId=@customerid AND Type=@type) UPDATE [CustomerSettings] SET Value=@value WHERE CustomerId=@customerid AND Type=@type ELSE INSERT INTO [CustomerSettings] VALUES (NEWID(), @customerid, @type, @value)";

            Connection.Execute(sqlstatement
                , new
                {
                    customerid = customerId,
                    type = type,
                    value = value
                });

        }
        public void DeleteAppProperty(Guid id)
        {
            const string sqlstatement = @"DELETE FROM [ApplicationProperties] WHERE [Id]=@id";

            // Deletes one application property by its Id.
            Connection.Execute(sqlstatement, new { id = id });
        }

        public T GetApplicationPropertyValueByLicenseId<T>(Guid licenseid, MultiPropertyType type)
        {
            const string sqlstatement = @"SELECT [Value] FROM [ApplicationProperties] WHERE [ApplicationId]=(SELECT [ApplicationId] FROM [Licenses] WHERE [Id]=@licenseid) AND [Type]=@type";
            // Reads the property of the license's application. Dapper converts the Value column to
            // T, and a missing row gives default(T).
            return Connection.Query<T>(sqlstatement, new { licenseid = licenseid, type = type }).FirstOrDefault();
        }

        public string GetApplicationProperty(int id, MultiPropertyType type)
        {
            const string sqlstatement = @"SELECT [Value] FROM [ApplicationProperties] WHERE [ApplicationId]=@id AND [Type]=@type";
            // Returns the raw Value text; null when the application has no property of this type.
            return Connection.Query<string>(sqlstatement, new { id = id, type = type }).FirstOrDefault();
        }

        public ApplicationProperty GetApplicationProperty(Guid propertyid)
        {
            const string sqlstatement = @"SELECT * FROM [ApplicationProperties] WHERE [Id]=@propertyid";

            return Connection.Query<ApplicationProperty>(sqlstatement, new { propertyid = propertyid }).FirstOrDefault();
        }

        public IEnumerable<ApplicationProperty> GetAllApplicationProperties()
        {
            const string sqlstatement = @"SELECT * FROM [ApplicationProperties]";

            return Connection.Query<ApplicationProperty>(sqlstatement);
        }

        public IEnumerable<ApplicationProperty> GetApplicationProperties(int applicationid)
        {
            const string sqlstatement = @"SELECT * FROM [ApplicationProperties] WHERE [ApplicationId]=@id";

            return Connection.Query<ApplicationProperty>(sqlstatement, new { id = applicationid });
        }

        public ApplicationProperty GetPropertyByNameAndApplicationId(int applicationid, MultiPropertyType type)
        {
            const string sqlstatement = @"SELECT * FROM [ApplicationProperties] WHERE [ApplicationId]=@applicationid AND [Type]=@type";
            // Returns the whole row rather than just its Value.
            return Connection.Query<ApplicationProperty>(sqlstatement, new { applicationid = applicationid, type = type }).FirstOrDefault();
        }

        public LicenseProperty GetPropertyByNameAndLicenseId(Guid id, MultiPropertyType type)
        {
            // Uses the same SQL as GetLicensePropertyByLicenseId with a type argument.
            return Connection.Query<LicenseProperty>(SQLGetPropertyByLicenseidAndName, new { licenseid = id, type = type }).FirstOrDefault();
        }

        public Payment GetPaymentByLicenseId(Guid licenseid)
        {
            // Returns the first payment of the license whose Xml text contains
            // PaidOrderNotification. There is no ORDER BY, so which of several matches comes back
            // is not fixed.
            const string sqlstatement = @"SELECT * FROM [Payments] WHERE [License_Id]=@licenseid AND [Xml] LIKE '%PaidOrderNotification%'";
            return Connection.Query<Payment>(sqlstatement, new { licenseid = licenseid }).FirstOrDefault();
        }

        public T GetPropertyByLicense<T>(Guid licenseid, MultiPropertyType type)
        {
            const string sqlstatement = @"SELECT [Value] FROM [LicenseProperties] WHERE [License_Id]=@licenseid AND [Type]=@type";
            // Same query as GetLicensePropertyValueByLicenseId; a missing row gives default(T).
            return Connection.Query<T>(sqlstatement, new { licenseid = licenseid, type = type }).FirstOrDefault();
        }

        public T GetPropertyByUserLicenseId<T>(Guid UserLicenseId, MultiPropertyType type)
        {
            const string sqlstatement = @"SELECT [Value] FROM [UserLicenseProperties] WHERE [UserLicense_Id]=@userlicenseid AND [Type]=@type";
            // Looks up by the seat's own Id rather than by user and license.
            return Connection.Query<T>(sqlstatement, new { userlicenseid = UserLicenseId, type = type }).FirstOrDefault();
        }

        public T GetLicensePropertyValueByLicenseId<T>(Guid licenseid, MultiPropertyType type)
        {
            const string sqlstatement = @"SELECT [Value] FROM [LicenseProperties] WHERE [License_Id]=@licenseid AND [Type]=@type";
            return Connection.Query<T>(sqlstatement, new { licenseid = licenseid, type = type }).FirstOrDefault();
        }

        public LicenseProperty GetLicensePropertyByLicenseId(Guid licenseid, MultiPropertyType type)
        {
            const string sqlstatement = @"SELECT * FROM [LicenseProperties] WHERE [License_Id]=@licenseid AND [Type]=@type";
            return Connection.Query<LicenseProperty>(sqlstatement, new { licenseid = licenseid, type = type }).FirstOrDefault();
        }

        public IEnumerable<LicenseProperty> GetLicensePropertiesByValue(MultiPropertyType type, string value)
        {
            const string sqlstatement = @"SELECT * FROM [LicenseProperties] WHERE [Type]=@type AND [Value]=@value";
            // Matches the value exactly, across all licenses.
            return Connection.Query<LicenseProperty>(sqlstatement, new { value = value, type = type });
        }

        public IEnumerable<LicenseProperty> GetLicensePropertyByLicenseId(Guid licenseid)
        {
            // Returns every property of the license, of all types.
            return Connection.Query<LicenseProperty>(SQLGetLicensePropertiesByLicenseid, new { licenseid = licenseid });
        }

        public void DeleteLicenseProperty(Guid licensepropid)
        {
            Connection.Execute(SQLDeleteLicenseProperty, new { licensepropid = licensepropid });
        }

        public Payment GetLatestPaymentByLicenseIdNoXml(Guid licenseid)
        {
            // Selects named columns and leaves out Xml, so properties of unselected columns keep
            // their defaults on the returned Payment. Picks the newest payment by Date.
            const string sqlstatement = @"SELECT TOP 1 Date, PdfUrl, Amount, Currency, NextPaymentDate, NoUsers, SubscriptionId, ChangePaymentSubscriptionUrl, License_Id, ProductId FROM Payments WHERE License_Id=@licenseid ORDER BY Date DESC";
            return Connection.Query<Payment>(sqlstatement, new { licenseid = licenseid }).FirstOrDefault();
        }

        public string GetUpgradeProductId(string ProductId)
        {
            // Follows UpgradedBy from the product's application to the upgrading one and returns
            // that one's ProductId. Expects ProductId to match at most one row. Returns null when
            // there is no upgrade.
            const string sqlquery = @"SELECT [ProductId] FROM [CBApplications] WHERE [Id]=(SELECT [UpgradedBy] FROM [CBApplications] WHERE [ProductId]=@productid)";
            return Connection.Query<string>(sqlquery, new { productid = ProductId }).FirstOrDefault();
        }

        public Payment GetLatestPaymentByLicenseIdAndProductIdNoXml(Guid licenseid, string productid)
        {
            // Same as GetLatestPaymentByLicenseIdNoXml, narrowed to one ProductId.
            const string sqlstatement = @"SELECT TOP 1 Date, PdfUrl, Amount, Currency, NextPaymentDate, NoUsers, SubscriptionId, ChangePaymentSubscriptionUrl, License_Id, ProductId FROM Payments WHERE License_Id=@licenseid AND [ProductId]=@productid ORDER BY Date DESC";
            return Connection.Query<Payment>(sqlstatement, new { licenseid = licenseid, productid = productid }).FirstOrDefault();
        }

        public License GetAvailableAppLicenseOnCustomer(Guid customerid, int applicationid)
        {
            // Returns a license of the given application with at least one free seat, expiry not
            // checked; null when all are full.
            const string sqlstatement = @"SELECT * FROM [Licenses] WHERE [Customer_Id]=@customerid AND [ApplicationId]=@applicationid AND [Count]>(SELECT COUNT(*) FROM [UserLicenses] WHERE [License_Id]=[Licenses].[Id])";

            return Connection.Query<License>(sqlstatement, new { customerid = customerid, applicationid = applicationid }).FirstOrDefault();
        }

        public IEnumerable<int> GetUserApps(Guid userid)
        {
            const string sqlquery = @"SELECT [ApplicationId] FROM [Licenses] WHERE [Id] IN (SELECT [License_Id] FROM [UserLicenses] WHERE [User_Id]=@userid)";
            // Returns one entry per license held, so duplicates are possible.
            return Connection.Query<int>(sqlquery, new { userid = userid });
        }

        public UserBan GetUserBan(Guid userid)
        {
            const string sqlstatement = @"SELECT * FROM [UserBans] WHERE [User_Id]=@userid";
            // Returns null when the user has no ban row.
            return Connection.Query<UserBan>(sqlstatement, new { userid = userid }).FirstOrDefault();
        }

        public IEnumerable<License> GetMVOLicensesByExpireDate(int from, int to)
        {
            // The day window is exclusive at both ends, and only non-office purchases count.
            // Application ids -2 and 25 form this group; -1 and 10 form the group in the next
            // method.
            const string sqlstatement = @"SELECT * FROM [Licenses] WHERE [ExpireDate]>GETDATE()+@from AND [ExpireDate]<GETDATE()+@to AND [OfficePurchase]=0 AND ([ApplicationId]=-2 OR [ApplicationId]=25)";
            return Connection.Query<License>(sqlstatement, new { from = from, to = to });
        }

        public IEnumerable<License> GetALTALIXLicensesByExpireDate(int from, int to)
        {
            const string sqlstatement = @"SELECT * FROM [Licenses] WHERE [ExpireDate]>GETDATE()+@from AND [ExpireDate]<GETDATE()+@to AND [OfficePurchase]=0 AND ([ApplicationId]=-1 OR [ApplicationId]=10)";
            return Connection.Query<License>(sqlstatement, new { from = from, to = to });
        }

        public void DeleteLicenseNotificationFlags()
        {
            // Removes the type 50 property from every license at once. It is the same type that
            // GetCustomerWithLicenseAndExpiredLicensesInterval reads as License_Notify.
            const string sqlstatement = @"DELETE FROM [LicenseProperties] WHERE Type=50";
            Connection.Execute(sqlstatement);
        }

        public void ResetCustomersNotified()
        {
            const string sqlstatement = @"UPDATE [Customers] SET [Notified] = 0";
            // Clears Notified for all customers, which readmits them to the Notified<1 and
            // Notified<2 filters.
            Connection.Execute(sqlstatement);
        }

        public int UserHasApp(Guid userid, int applicationid)
        {
            // Counts the user's licenses for the application, whatever their expiry or Active
            // state.
            const string sqlstatement = @"SELECT COUNT(*) FROM [Licenses] WHERE [ApplicationId]=@applicationid AND [Id] IN (SELECT [License_Id] FROM [UserLicenses] WHERE [User_Id]=@userid)";
            return Connection.Query<int>(sqlstatement, new { userid = userid, applicationid = applicationid }).FirstOrDefault();
        }

        public void DeletePendingLicenseChange(Guid id)
        {
            const string sqlstatement = @"DELETE FROM [PendingLicenseChanges] WHERE [Id]=@id";
            // Deletes one pending license change by its Id.
            Connection.Execute(sqlstatement, new { id = id });
        }

        public void DeleteLicenseProperties(Guid licenseid)
        {
            const string sqlstatement = @"DELETE FROM [LicenseProperties] WHERE [License_Id]=@licenseid";
            // Removes every property of the license, of all types.
            Connection.Execute(sqlstatement, new { licenseid = licenseid });
        }

        public IEnumerable<UserLicense> GetUserLicenseByUserId(Guid userid)
        {
            return Connection.Query<UserLicense>(SQLGetUserLicenseByUserId, new { userid = userid });
        }

        public IEnumerable<UserLicense> GetActiveUserLicensesByUserId(Guid userid)
        {
            // Returns the user's seats on licenses that have not expired or have no ExpireDate;
            // Active is not checked.
            const string sqlstatement = @"SELECT * FROM [UserLicenses] WHERE [User_Id]=@userid AND [License_Id] IN (SELECT [Id] FROM [Licenses] WHERE ([ExpireDate]>GETDATE() OR [ExpireDate] IS NULL) AND [Id] IN (SELECT [License_Id] FROM [UserLicenses] WHERE [User_Id]=@userid))";
            return Connection.Query<UserLicense>(sqlstatement, new { userid = userid });
        }

        public UserLicense GetUserLicenseByIdAndUserId(Guid id, Guid userid)
        {
            // id here is the License_Id, not the seat's own Id; GetUserLicense below looks up by
            // the seat Id.
            const string sqlstatement = @"SELECT * FROM [UserLicenses] WHERE [User_Id]=@userid AND [License_Id]=@id";
            return Connection.Query<UserLicense>(sqlstatement, new { userid = userid, id = id }).FirstOrDefault();
        }

        public UserLicense GetUserLicense(Guid userlicenseid)
        {
            return Connection.Query<UserLicense>("SELECT * FROM [UserLicenses] WHERE [Id]=@id", new { id = userlicenseid }).FirstOrDefault();
        }

        public int GetCustomerUserCountOnApp(Guid customerid, int appid)
        {
            // Counts seats across all of the customer's licenses for that application.
            const string sqlstatement = @"SELECT COUNT(*) FROM [UserLicenses] WHERE [License_Id] IN (SELECT [Id] FROM [Licenses] WHERE [Customer_Id]=@customerid AND [ApplicationId]=@appid)";

            return Connection.Query<int>(sqlstatement, new { customerid = customerid, appid = appid }).FirstOrDefault();
        }

        public void DeleteUserLicenses(Guid userid)
        {
            const string sqlstatement = @"DELETE FROM [UserLicenses] WHERE [User_Id]=@userid";
            Connection.Execute(sqlstatement, new { userid = userid });
        }

        public int GetLicenseUsedCount(Guid licenseid)
        {
            const string sqlstatement = @"SELECT COUNT(*) FROM [UserLicenses] WHERE [License_Id]=@licenseid";
            // Counts the UserLicenses rows of the license, the same figure the free-seat queries
            // compare with Count.
            return Connection.Query<int>(sqlstatement, new { licenseid = licenseid }).FirstOrDefault();
        }

        public void DeleteLicense(Guid licenseid)
        {
            // This statement touches only the Licenses table; seats and properties have their own
            // delete methods here.
            Connection.Execute(SQLDeleteLicense, new { licenseid = licenseid });
        }

        public IEnumerable<License> GetLicenseByCustomerid(Guid id)
        {
            return Connection.Query<License>(SQLGetLicenseByCustomerid, new { id = id });
        }

        public IEnumerable<License> GetLicenseByCustomeridAndExpired(Guid customerid, int expireddays)
        {
            // Keeps licenses whose ExpireDate is at most days ago or in the future. With days=30,
            // a license that expired 20 days ago is included and one that expired 40 days ago is
            // not. Licenses without an ExpireDate are excluded.
            const string sqlstatement = @"SELECT * FROM [Licenses] WHERE [Customer_Id]=@customerid AND [ExpireDate] IS NOT NULL AND [ExpireDate]>=GETDATE()-@days";
            return Connection.Query<License>(sqlstatement, new { customerid = customerid, days = expireddays });
        }

        public License GetLicenseById(Guid id)
        {
            return Connection.Query<License>(SQLGetLicenseById, new { id = id }).FirstOrDefault();
        }

        public License GetLicenseByKey(string key)
        {
            const string sqlstatement = @"SELECT * FROM [Licenses] WHERE [Key]=@key";

            // Matches the key exactly; returns null for an unknown key.
            return Connection.Query<License>(sqlstatement, new { key = key }).FirstOrDefault();
        }

        #endregion

        #region Misc

        public string GetAppName(int App_Id)
        {
            const string sqlstatement = @"SELECT [Name] FROM [Applications] WHERE [Id]=@appid";
            // Same lookup as GetApplicationName.
            return Connection.Query<string>(sqlstatement, new { appid = App_Id }).FirstOrDefault();
        }

        public BlacklistedEmail GetBlacklistedEmail(string email, int applicationid)
        {
            const string sqlstatement = @"SELECT * FROM [BlacklistedEmails] WHERE [Email]=@email AND [App_Id]=@appid";
            // Blacklisting is per application, so the same email may be allowed for another
            // App_Id.
            return Connection.Query<BlacklistedEmail>(sqlstatement, new { email = email, appid = applicationid }).FirstOrDefault();
        }

        public IEnumerable<BlacklistedEmail> GetBlacklistedEmails()
        {
            return Connection.Query<BlacklistedEmail>(SQLGetBlacklistedEmails);
        }

        public void DeleteBlacklistedEmail(Guid id)
        {
            // Deletes one blacklist entry by its Id, through the shared SQL text.
            Connection.Execute(SQLDeleteBlaclistedEmail, new { id = id });
        }

        public FailedLoginAttempt GetFailedLoginAttemptByEmail(string email)
        {
            const string sqlstatement = @"SELECT * FROM [FailedLoginAttempts] WHERE [Email]=@Email";

            // Returns null when the email has no recorded failures.
            return Connection.Query<FailedLoginAttempt>(sqlstatement, new { Email = email }).FirstOrDefault();
        }

        public void DeleteFailedLoginAttempt(string email)
        {
            const string sqlstatement = @"DELETE FROM [FailedLoginAttempts] WHERE [Email]=@Email";

            // Removes every failure row for the email.
            Connection.Execute(sqlstatement, new { Email = email });
        }

        public FailedLoginAttempt GetFailedLoginAttemptFromTempGuid(Guid guid)
        {
            // Finds the failure record through its RetrievalGuid column.
            return Connection.Query<FailedLoginAttempt>(SQLGetFailedLoginAttemptByTempGuid, new { guid = guid }).FirstOrDefault();
        }

        public void DeleteAllUsersInvites(Guid userid)
        {
            const string sqlstatement = @"DELETE FROM [InviteToCustomer] WHERE [User_Id]=@userid";

            Connection.Execute(sqlstatement, new { userid = userid });
        }

        public InviteToCustomerModel GetInviteToCustomer(Guid inviteid)
        {
            const string sqlstatement = @"SELECT * FROM [InviteToCustomer] WHERE [Id]=@inviteid";

            // Returns null for an unknown invite id.
            return Connection.Query<InviteToCustomerModel>(sqlstatement, new { inviteid = inviteid }).FirstOrDefault();
        }

        public InviteToCustomerModel GetInviteToCustomerByInvitedUserAndCustomer(Guid userid, Guid customerid)
        {
            const string sqlstatement = @"SELECT * FROM [InviteToCustomer] WHERE [User_Id]=@userid AND [Customer_Id]=@customerid";
            return Connection.Query<InviteToCustomerModel>(sqlstatement, new { userid = userid, customerid = customerid }).FirstOrDefault();
        }

        public void DeleteInvitesToCustomer(Guid customerid)
        {
            // Deletes invites addressed to the customer's users, matched through Users, rather
            // than invites whose Customer_Id is this customer.
            const string sqlquery = @"DELETE FROM [InviteToCustomer] WHERE [User_Id] IN (SELECT [Id] FROM [Users] WHERE [Customer_Id]=@customerid)";
            Connection.Execute(sqlquery, new { customerid = customerid });
        }

        public IEnumerable<string> GetTableColumns(string tablename)
        {
            // Matches by table name only, so same-named tables in other schemas add their columns
            // too.
            const string sqlstatement = @"SELECT COLUMN_NAME FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME=@tablename";

            return Connection.Query<string>(sqlstatement, new { tablename = tablename });
        }

        #endregion

        #region SignupUsers

        public SignupUser GetSignupUser(Guid userid)
        {
            const string sqlstatement = @"SELECT * FROM [SignupUsers] WHERE [Id]=@userid";
            return Connection.Query<SignupUser>(sqlstatement, new { userid = userid }).FirstOrDefault();
        }

        public SignupUser GetSignupUser(string email)
        {
            const string sqlstatement = @"SELECT * FROM [SignupUsers] WHERE [Email]=@email";
            // Matches the email exactly.
            return Connection.Query<SignupUser>(sqlstatement, new { email = email }).FirstOrDefault();
        }

        public SignupEntry GetSignupEntry(Guid userid, int categoryId)
        {
            const string sqlstatement = @"SELECT * FROM [SignupEntries] WHERE [SignupUserId]=@userid AND [CategoryId]=@categoryId";
            // One entry per user and category is expected; FirstOrDefault returns one if several
            // exist.
            return Connection.Query<SignupEntry>(sqlstatement, new { userid = userid, categoryId = categoryId }).FirstOrDefault();
        }

        public IEnumerable<SignupEntry> GetSignupEntriesForUser(Guid userId)
        {
            const string sqlstatement = @"SELECT * FROM [SignupEntries] WHERE [SignupUserId]=@userId";
            return Connection.Query<SignupEntry>(sqlstatement, new { userId = userId });
        }

        public SignupCategory GetSignupCategory(string name)
        {
            const string sqlstatement = @"SELECT * FROM [SignupCategories] WHERE [Name]=@name";
            // Looks up a category by exact name.
            return Connection.Query<SignupCategory>(sqlstatement, new { name = name }).FirstOrDefault();
        }

        #endregion

        #region refreshtokens

        public void DeleteOldRefreshTokens()
        {
            // Removes tokens whose ExpiresUtc is before the current UTC time, so stored expiry
            // values must be UTC for the comparison to hold.
            const string sqlstatement = @"DELETE FROM [Refreshtokens] WHERE [ExpiresUtc]<@date";
            Connection.Query(sqlstatement, new { date = DateTime.UtcNow });
        }

        public int GetLogCount()
        {
            // COUNT(*) returns one row, so Single yields the row count of the Log4Net table.
            return Connection.Query<int>("SELECT COUNT(*) FROM [Log4Net]").Single();
        }

        #endregion

        #region Helpers
        /// <summary>
        /// Gets the sort string
        /// </summary>
        /// <param name="sort"></param>
        /// <returns></returns>
        private string GetSortString(SortParam sort)
        {
            // Maps a SortParam to a column name, with DESC where needed. The result is pasted into
            // SQL text and only ever comes from the fixed strings here. For example, NameDESC
            // turns ORDER BY @sort into ORDER BY Name DESC. Any value not listed falls back to
            // Name ascending.
            switch (sort)
            {

                case SortParam.EmailASC:
                    return "Email";
                case SortParam.EmailDESC:
                    return "Email DESC";
                case SortParam.NameASC:
                    return "Name";
                case SortParam.NameDESC:
                    return "Name DESC";
                case SortParam.DataCenterASC:
                    return "PreferredDataCenter";
                case SortParam.DataCenterDESC:
                    return "PreferredDataCenter DESC";
                case SortParam.AdminASC:
                    return "Admin";
                case SortParam.AdminDESC:
                    return "Admin DESC";
                #region LastLogin
                case SortParam.LastLoginASC:
                    return "LastLogin";
                case SortParam.LastLoginDESC:
                    return "LastLogin DESC";
                #endregion
                #region MachineName
                case SortParam.MachineNameASC:
                    // MachineName sorts by the Controller column and LoggedInAs by User_Id. The
                    // chosen column must exist in the queried table, or the query fails.
                    return "Controller";
                case SortParam.MachineNameDESC:
                    return "Controller DESC";
                #endregion
                #region time
                case SortParam.TimeASC:
                    return "Date";
                case SortParam.TimeDESC:
                    return "Date DESC";
                #endregion
                #region logged in as
                case SortParam.LoggedInAsASC:
                    return "User_Id";
                case SortParam.LoggedInAsDESC:
                    return "User_Id DESC";
                #endregion
                default:
                    return "Name";
            }

        }

        public SSO_Login GetSSOLogin(string purpose, string SchoolId)
        {
            // Both arguments are upper-cased and compared with UPPER() of the columns, so the
            // match ignores case. A null argument throws here, before the query runs.
            purpose = purpose.ToUpper();
            SchoolId = SchoolId.ToUpper();
            const string sqlstatement = @"SELECT * FROM SSO_Login WHERE UPPER(Purpose)=@purpose AND UPPER(SchoolId)=@schoolid";
            return Connection.Query<SSO_Login>(sqlstatement, new { purpose = purpose, schoolid = SchoolId }).FirstOrDefault();
        }

        public List<DbUser> GetDBUsersByLicenseId(Guid LicenseId)
        {
            const string sqlstatement = @"SELECT * FROM Users WHERE Id IN (SELECT User_id FROM UserLicenses WHERE License_Id=@licenseid)";
            // ToList reads all rows at once and returns a list, which is empty when the license
            // has no seats.
            return Connection.Query<DbUser>(sqlstatement, new { licenseid = LicenseId }).ToList();
        }
        #endregion
        #endregion
    }
}
