using System;
using System.Linq;
using System.Threading;
using DapperExtensions.Mapper;
using LicenseBase;
using LicenseBase.CronJob;
using LicenseBase.Db;
using LicenseBase.Db.Action;
using LicenseBase.Db.Model;
using OnlineBase.Converter;
using OnlineBase.Models;
using Xunit;

namespace BackEnd.Tests
{
    // 004 against the SQL Server stand-in (SQLSTANDIN_CONNECTION, a database the DBUpdater scripts made).
    public class LicenseBaseTests
    {
        static readonly string Sql = Environment.GetEnvironmentVariable("SQLSTANDIN_CONNECTION");

        static bool Setup()
        {
            if (Sql == null)
                return false;
            // As the site does: its mapper (007's WebApiConfig), its converters, its connection.
            DapperExtensions.DapperExtensions.DefaultMapper = typeof(PluralizedAutoClassMapper<>);
            // The converter factory is a process-wide instance, so the converters are registered
            // only when the DbUser converter is not already present. A later Setup call skips this
            // step.
            if (!JsonConverterFactory.Instance.ContainsConverterForType(typeof(LicenseBase.Db.Model.DbUser)))
                JsonConverterSetup.RegisterConverters(JsonConverterFactory.Instance);
            // The connection string itself, not a name, is stored here.
            LicenseContext.ConnectionStringName = Sql;
            return true;
        }

        static string NewEmail() => "u" + Guid.NewGuid().ToString("N") + "@example.com";

        [Fact]
        public void UserWithLicenceLogsInWithTheRightPasswordOnly()
        {
            if (!Setup()) return;
            var customer = CustomerAction.CreateCustomer("Customer " + Guid.NewGuid());
            LicenseAction.CreateLicense("key", 10, 5, DateTime.Now.AddDays(30), customer.Id);
            string email = NewEmail();
            var user = UserAction.CreateUser(email, "Secret-1", "Ann", true, customer.Id, true, false, "en");

            Assert.True(new UserAction(user.UserId).HasAccessToSW());
            // An upper-cased email still finds the user, but the password comparison is
            // case-sensitive: "secret-1" gives null.
            Assert.Equal(user.UserId, UserLogin.GetUserAndValidatePassword(email.ToUpper(), "Secret-1").Id);
            Assert.Null(UserLogin.GetUserAndValidatePassword(email, "secret-1"));
            Assert.Throws<UserAction.AccessDenied>(() => UserAction.LoginUser(email, "wrong", true));
            // A second user with an email that is already taken is refused by an exception.
            Assert.Throws<UserAction.EmailUsedByOtherUser>(() => UserAction.CreateUser(email, "x", "Bob", true, customer.Id, false, false, "en"));

            // After five failures the next attempt must wait; a success clears them.
            for (int i = 0; i < 4; i++)
                UserLogin.UserFailedLogin(email);
            // The failed LoginUser above plus these four calls make the five failures, so a wait
            // of 1 to 10 seconds is expected.
            Assert.InRange(UserLogin.GetSecondsToNextLoginAttempt(email), 1, 10);
            UserAction.LoginUser(email, "Secret-1", true);
            // The successful login resets the wait to zero.
            Assert.Equal(0, UserLogin.GetSecondsToNextLoginAttempt(email));
        }

        [Fact]
        public void LicenceSeatsAreAssignedUpToTheCountAndFreedOnRemove()
        {
            if (!Setup()) return;
            var customer = CustomerAction.CreateCustomer("Customer " + Guid.NewGuid());
            var ann = new UserAction(UserAction.CreateUser(NewEmail(), "Secret-1", "Ann", true, customer.Id, true, false, "en").UserId);
            var bob = new UserAction(UserAction.CreateUser(NewEmail(), "Secret-1", "Bob", true, customer.Id, false, false, "en").UserId);

            // One seat: the first user takes it, the second is refused until it is freed.
            var license = LicenseAction.CreateLicense("key", 10, 1, DateTime.Now.AddDays(30), customer.Id);
            // Ann holds the only seat although the licence was made after her. Bob, created with
            // false where Ann had true, cannot take a second one.
            Assert.True(ann.HasAccessToSW());
            Assert.Throws<UserAction.Noavailablelicenses>(() => bob.AddLicense(license.Id));
            // Creating a new user also checks the free seats, so it fails too.
            Assert.Throws<UserAction.Noavailablelicenses>(() => UserAction.CreateUser(NewEmail(), "Secret-1", "Cy", true, customer.Id, false, false, "en"));

            ann.RemoveUserLicense(license.Id);
            bob.AddLicense(license.Id);
            Assert.False(ann.HasAccessToSW());
            Assert.True(bob.HasAccessToSW());
            // After the swap the licence counts one user: Bob.
            Assert.Equal(1, new LicenseAction(license.Id).GetUserCount());
        }

        [Fact]
        public void SettingsMergeUserCustomerAndDefaultByTheirFetchType()
        {
            if (!Setup()) return;
            var customer = CustomerAction.CreateCustomer("Customer " + Guid.NewGuid());
            LicenseAction.CreateLicense("key", 10, 5, DateTime.Now.AddDays(30), customer.Id);
            var ann = new UserAction(UserAction.CreateUser(NewEmail(), "Secret-1", "Ann", true, customer.Id, true, false, "en").UserId);
            var customerAction = new CustomerAction(customer.Id);
            customerAction.SetSetting(SettingsType.EnablePublicMaps, "0");
            ann.SetSetting(SettingsType.EnablePublicMaps, "1");
            customerAction.SetSetting(SettingsType.RuntimeSetting, "outline");
            ann.SetSetting(SettingsType.RuntimeSetting, "mindmap");
            ann.AcceptMVOEULA();

            // ToDictionary throws on a repeated key, so this also checks that the merge gives each
            // setting type only once.
            var settings = LicenseContext.Current.GetUserSettings(ann.Id).ToDictionary(s => s.Type, s => s.Value);
            Assert.Equal("0", settings[SettingsType.EnablePublicMaps]);   // Min: the customer's off wins
            Assert.Equal("1", settings[SettingsType.EnablePasswordChange]); // the default
            Assert.Equal("mindmap", settings[SettingsType.RuntimeSetting]); // Hierarchy: the user's own first
            Assert.Equal("1", settings[SettingsType.AcceptedMVOEula]);    // Max
            Assert.True(ann.HasAcceptedMVOEULA());
        }

        [Fact]
        public void BelbeRelListsTheBelbeRelCustomersMadeAfterTheGivenOne()
        {
            if (!Setup()) return;
            var reference = CustomerAction.CreateCustomer("Customer " + Guid.NewGuid());
            Thread.Sleep(10); // a later CreateDate, past datetime's 1/300 s
            var newer = CustomerAction.CreateCustomer("Customer " + Guid.NewGuid(), "belberel");
            LicenseAction.CreateLicense("key", (int)Applications.MV, 5, DateTime.Now.AddDays(30), newer.Id);
            Assert.Contains(ToolsAction.GetUpdatedBelbeRel(reference.Id), c => c.Id == newer.Id);
        }

        /// <summary>
        /// With a one-day interval and a time three days back, the job is due on the first run.
        /// Runs counts the calls to Run.
        /// </summary>
        class CountingJob : PelviLin.CronJob.CronJob
        {
            public int Runs;
            public CountingJob(string name) : base(name, TimeSpan.FromDays(1), DateTime.UtcNow.AddDays(-3)) { }
            public override void Run() { Runs++; }
        }

        [Fact]
        public void CronManagerRunsADueJobOnceAndHoldsItsLock()
        {
            if (!Setup()) return;
            // The manager is process-wide. An existing instance is reused, and one is created only
            // if none exists yet.
            var manager = (CronJobManager)PelviLin.CronJob.CronJobManagerBase.GetInstance() ?? new CronJobManager();
            var job = new CountingJob("test-" + Guid.NewGuid());
            manager.AddJob(job);
            try
            {
                manager.RunJobs();
                // The second RunJobs right after does not run the job again, because it is no
                // longer due.
                manager.RunJobs();
                Assert.Equal(1, job.Runs);

                // While another run holds the lock row, a run neither starts nor drops the lock.
                var db = new CronJobDb();
                // The job's run row is found by its name, which the Guid keeps unique.
                int runId = db.GetAllCronJobRun().Single(r => r.Name == job.Name).Id.Value;
                Assert.NotNull(db.CreateCronJobRunning(runId));
                // Claiming the lock row a second time gives null, so only one holder exists at a
                // time.
                Assert.Null(db.CreateCronJobRunning(runId));
                manager.RunJob(job);
                Assert.Equal(1, job.Runs);
                // RunJob neither ran the job nor removed the lock row it did not own.
                Assert.NotNull(db.GetCronJobRuning(runId));

                db.RemoveCronJobRunning(runId);
                manager.RunJob(job);
                Assert.Equal(2, job.Runs);
                // Once the row is free, RunJob runs the job and removes its own lock afterwards.
                Assert.Null(db.GetCronJobRuning(runId));
            }
            finally
            {
                // Removes the job from the shared manager so that later tests do not run it.
                manager.RemoveJob(typeof(CountingJob));
            }
        }
    }
}
