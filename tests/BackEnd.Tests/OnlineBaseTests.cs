using System;
using System.Data.SqlClient;
using System.IO;
using Newtonsoft.Json;
using OnlineBase;
using OnlineBase.Converter;
using OnlineBase.Db;
using OnlineBase.JSON;
using OnlineBase.Model;
using Xunit;

namespace BackEnd.Tests
{
    public class OnlineBaseTests
    {
        public class NoteModel : IModelBase { public Guid Id { get; set; } public string Title { get; set; } }
        public class SharedNoteModel : NoteModel { }
        public class OtherModel : IModelBase { }
        public class JSONNote : IJSONBase { public Guid NoteId { get; set; } public string Caption { get; set; } }

        class NoteConverter : OnlineBase.Converter.JsonConverter<NoteModel>
        {
            readonly string prefix;
            public NoteConverter(string prefix = "") { this.prefix = prefix; }
            public override IJSONBase ConvertToJson(NoteModel from) => new JSONNote { NoteId = from.Id, Caption = prefix + from.Title };
        }

        [Fact]
        public void ConverterFactoryTurnsARegisteredModelIntoItsJsonClassAndBack()
        {
            // Registered the way the JsonConverterSetup classes do it; the first converter for a type wins.
            var factory = new JsonConverterFactory();
            factory.RegisterConverter(new NoteConverter());
            factory.RegisterConverter(new NoteConverter("second "));
            var model = new NoteModel { Id = Guid.NewGuid(), Title = "Plan" };

            var json = Assert.IsType<JSONNote>(factory.Convert(model));
            Assert.Equal("Plan", json.Caption);
            var back = JsonConvert.DeserializeObject<JSONNote>(JsonConvert.SerializeObject(json));
            Assert.Equal(model.Id, back.NoteId);
            Assert.Equal("Plan", back.Caption);

            // A direct subclass uses its base type's converter; a type with none converts to null.
            Assert.Equal("Plan", ((JSONNote)factory.Convert(new SharedNoteModel { Title = "Plan" })).Caption);
            Assert.Null(factory.Convert(new OtherModel()));
        }

        [Fact]
        public void StringValidatorRefusesPathSeparatorsAndNul()
        {
            Assert.True(StringValidator.IsValidFileName("Project plan 2024.mvdx"));
            Assert.False(StringValidator.IsValidFileName("folder/plan.mvdx"));
            Assert.False(StringValidator.IsValidFileName("plan\0.mvdx"));
        }

        [Fact]
        public void BaseExceptionReadsItsMessageFromTheEmbeddedErrorMessages()
        {
            Assert.Equal("Invalid email", new BaseException("Invalid_email").Message);
            Assert.Equal("Unknown error occurred", new BaseException("No_such_key").Message);
            Assert.Equal("Page not found", new BaseException(null).Message);
        }

        class TestDb : DatabaseBase<TestDb>
        {
            public TestDb(string connectionstring) : base(connectionstring) { }
        }

        [Fact]
        public void DatabaseNameLookupAndSettingsReadTheConfigFile()
        {
            string config = Path.Combine(Path.GetTempPath(), "onlinebase-" + Guid.NewGuid() + ".config");
            File.WriteAllText(config, "<configuration><connectionStrings><add name='Main' connectionString='Data Source=db1;Initial Catalog=Main' />" +
                "</connectionStrings><appSettings><add key='PublicUrl' value='http://localhost:8080' /></appSettings></configuration>");
            var domain = AppDomain.CreateDomain("OnlineBaseSettings", null,
                new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = config });
            try
            {
                domain.DoCallBack(ReadSettingsInDomain);
                Assert.Equal("Data Source=db1;Initial Catalog=Main", domain.GetData("named"));
                Assert.Equal("Data Source=db2", domain.GetData("raw"));
                Assert.Null(domain.GetData("missing"));
                Assert.Equal("http://localhost:8080", domain.GetData("setting"));
                Assert.Equal("False", domain.GetData("azure"));
            }
            finally
            {
                AppDomain.Unload(domain);
                File.Delete(config);
            }
        }

        static void ReadSettingsInDomain()
        {
            var d = AppDomain.CurrentDomain;
            d.SetData("named", new TestDb("name=Main").connectionstring);
            d.SetData("raw", new TestDb("Data Source=db2").connectionstring);
            d.SetData("missing", Settings.GetConnectionString("NoSuchDb"));
            d.SetData("setting", Settings.GetSetting("PublicUrl"));
            d.SetData("azure", Settings.IsAzureServer().ToString());
        }

        [Fact]
        public void LogWritesBufferedEntriesToTheLog4NetTable()
        {
            // Needs the SQL Server stand-in with the 010 scripts applied; .ci/run sets the variable.
            string connection = Environment.GetEnvironmentVariable("SQLSTANDIN_CONNECTION");
            if (string.IsNullOrEmpty(connection))
                return;
            string marker = "onlinebase-test-" + Guid.NewGuid();
            Log.ConnectionString = connection;
            Log.LogLevel = LogType.Info;
            Log.Debug(marker);
            Log.Warn(marker);
            Log.Flush();

            using (var sql = new SqlConnection(connection))
            using (var command = new SqlCommand("SELECT COUNT(*), MIN([Level]) FROM [Log4Net] WHERE [Message]=@m", sql))
            {
                command.Parameters.AddWithValue("@m", marker);
                sql.Open();
                using (var reader = command.ExecuteReader())
                {
                    Assert.True(reader.Read());
                    Assert.Equal(1, reader.GetInt32(0));
                    Assert.Equal((int)LogType.Warn, reader.GetInt32(1));
                }
            }
        }
    }
}
