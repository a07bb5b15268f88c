using System.Net;
using CBMain.Controllers;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using MySql.Data.MySqlClient;
using Xunit;

namespace CBMain.Tests
{
    // Runs the program through its own routes against the MariaDB server and the stand-in that run.sh starts.
    public class HomeTests : IClassFixture<WebApplicationFactory<Program>>
    {
        private const string SetupAddress = "http://203.0.113.10/emailbackupsetup";
        private const string InvalidToken = "/Home/Error?RequestId=Error%3A%20Invalid%20Token";
        private static readonly string[] TenantTables = { "userbackupcalendars", "userbackupcontacts", "userbackupmailfolders",
            "userbackupmain", "userbdetails", "userlist", "usermailsettings" };
        /// <summary>
        /// Redirects are not followed, so tests can read the 302 and its Location.
        /// </summary>
        private static readonly WebApplicationFactoryClientOptions NoRedirects = new() { AllowAutoRedirect = false };
        private readonly WebApplicationFactory<Program> _factory;
        private readonly HttpClient _client;
        private readonly IConfiguration _configuration;

        public HomeTests(WebApplicationFactory<Program> factory)
        {
            _factory = factory;
            // xUnit builds a new instance per test, so each test gets its own client and cookie
            // jar while the factory is shared.
            _client = factory.CreateClient(NoRedirects);
            _configuration = factory.Services.GetRequiredService<IConfiguration>();
        }

        // The first column of each row, read with the master account.
        private List<string> Query(string database, string sql, params (string Name, object Value)[] parameters)
        {
            // Each call opens its own connection as the root account, so rows written here are
            // committed before the app reads them.
            var db = _configuration.GetSection("DB");
            using var connection = new MySqlConnection($"Server={db["RemoteServer"]};Port={db["Port"]};Database={database};Uid={db["RemoteRootUser"]};Pwd={db["RemoteRootPassword"]};");
            connection.Open();
            using var command = new MySqlCommand(sql, connection);
            foreach (var (name, value) in parameters)
            {
                command.Parameters.AddWithValue(name, value);
            }
            // Statements with no result set, such as INSERT, give an empty list.
            using var reader = command.ExecuteReader();
            var rows = new List<string>();
            while (reader.Read())
            {
                rows.Add(reader.GetValue(0).ToString());
            }
            return rows;
        }

        private string Master => _configuration["DB:RemoteRootDatabase"];

        /// <summary>
        /// Random ids in [1,000,000, int.MaxValue) keep db{id} names apart across tests and runs,
        /// e.g. 1234567 gives db1234567; collisions are not checked.
        /// </summary>
        private static int NewId() => Random.Shared.Next(1_000_000, int.MaxValue);

        /// <summary>
        /// Flag 1 lets Onboard proceed; flag 0 makes it refuse.
        /// </summary>
        private int NewAccount(int redirectFlag)
        {
            int id = NewId();
            Query(Master, "INSERT INTO useraccountos (id, redirectflag, authenticated) VALUES (@id, @flag, 0);", ("@id", id), ("@flag", redirectFlag));
            return id;
        }

        /// <summary>
        /// Sorted by name, so results compare in order with TenantTables; a missing schema gives an
        /// empty list.
        /// </summary>
        private List<string> Tables(string database) =>
            Query(Master, "SELECT table_name FROM information_schema.tables WHERE table_schema=@db ORDER BY table_name;", ("@db", database));

        private async Task<string> RedirectOf(string url, HttpClient client = null)
        {
            var response = await (client ?? _client).GetAsync(url);
            // Only 302 Found passes; a 200 or 301 fails the test.
            Assert.Equal(HttpStatusCode.Found, response.StatusCode);
            return response.Headers.Location.OriginalString;
        }

        [Fact]
        public async Task IndexShowsTheAccountAndItsOnboardLink()
        {
            string page = await _client.GetStringAsync("/Home/Index/7");
            Assert.Contains("Account 7", page);
            Assert.Contains("href=\"/Home/Onboard/7\"", page);
            Assert.Contains("/Home/Onboard/0", await _client.GetStringAsync("/"));
        }

        [Fact]
        public async Task OnboardCreatesTheTenantDatabaseAndSendsTheAdminToConsent()
        {
            int id = NewAccount(1);
            string location = await RedirectOf($"/Home/Onboard/{id}");
            Assert.StartsWith("https://login.microsoftonline.com/organizations/v2.0/adminconsent?client_id=" +
                Uri.EscapeDataString(_configuration["AzureAd:ClientId"]) + "&", location);
            // The trailing "&" stops an id such as 12 from matching inside 123.
            Assert.Contains($"&state={id}&", location);
            Assert.Equal(TenantTables, Tables("db" + id));
        }

        [Fact]
        public async Task OnboardRefusesAnUnknownAccountAndOneWhoseRedirectFlagIsOff()
        {
            int unknown = NewId();
            int closed = NewAccount(0);
            foreach (int id in new[] { unknown, closed })
            {
                Assert.Equal(InvalidToken, await RedirectOf($"/Home/Onboard/{id}"));
                Assert.Empty(Tables("db" + id));
            }
        }

        [Fact]
        public async Task ErrorPageShowsTheMessage()
        {
            Assert.Contains("<p>Error: Invalid Token</p>", await _client.GetStringAsync(InvalidToken));
        }

        [Fact]
        public async Task SuccessAndPrivacyPagesRender()
        {
            Assert.Contains("<h1>Success</h1>", await _client.GetStringAsync("/Home/Success"));
            Assert.Contains("<h1>Privacy</h1>", await _client.GetStringAsync("/Home/Privacy"));
        }

        [Fact]
        public async Task RedirectAnswersTheSetupAddress()
        {
            Assert.Equal(SetupAddress, await RedirectOf("/Home/Redirect"));
        }

        [Fact]
        public async Task LocalServerProvisioningCreatesTheTenantDatabase()
        {
            int id = NewAccount(1);
            Assert.Equal("true", await _client.GetStringAsync($"/Home/CheckCaller?id={id}"));
            Assert.Equal("false", await _client.GetStringAsync($"/Home/CheckCaller?id={NewAccount(0)}"));
            // Steps run in order: the database must exist before its user and tables.
            foreach (string step in new[] { "CreateDatabase", "CreateUser", "CreateTable" })
            {
                Assert.Equal("true", await _client.GetStringAsync($"/Home/{step}?dbName=db{id}"));
            }
            Assert.Equal(TenantTables, Tables("db" + id));
        }

        [Fact]
        public async Task EachStepIsWrittenToTheLog()
        {
            int id = NewId();
            await _client.GetAsync($"/Home/Onboard/{id}");
            // The log file is shared and grows across tests, so only containment is checked.
            Assert.Contains($" 2CBMain 1: id: {id}", File.ReadAllText(HomeController.logFile));
        }

        [Fact]
        public async Task ConsentCallbackCopiesTheTenantUsersAndMarksTheAccount()
        {
            int id = NewAccount(1);
            // Onboarding with _client first leaves the cookies that ProcessCode checks.
            await RedirectOf($"/Home/Onboard/{id}");
            // A browser that did not start this onboarding cannot give the account its own tenant.
            Assert.Equal(InvalidToken, await RedirectOf($"/Home/ProcessCode?tenant={Guid.NewGuid()}&admin_consent=True&state={id}", _factory.CreateClient(NoRedirects)));
            string tenant = Guid.NewGuid().ToString();
            Assert.Equal(SetupAddress, await RedirectOf($"/Home/ProcessCode?tenant={tenant}&admin_consent=True&state={id}"));

            string db = "db" + id;
            // The access code varies, so only its presence is checked.
            Assert.Equal(new[] { $"{id}|0|{tenant}|1" }, Query(db, "SELECT CONCAT(loginid, '|', usertype, '|', tid, '|', LENGTH(acode) > 0) FROM userbdetails;"));
            // Sorted by email so the comparison does not depend on insert order.
            Assert.Equal(new[] { "ada@tenant.example|0", "gus@partner.example|1", "uma@tenant.example|0" },
                Query(db, "SELECT CONCAT(useremail, '|', type) FROM userlist WHERE loginid=@id ORDER BY useremail;", ("@id", id)));
            // Afterwards redirectflag is 0, so Onboard refuses this account again.
            Assert.Equal(new[] { "0|1" }, Query(Master, "SELECT CONCAT(redirectflag, '|', authenticated) FROM useraccountos WHERE id=@id;", ("@id", id)));
        }

        [Fact]
        public async Task ConsentCallbackErrorsGoToTheErrorPage()
        {
            // The error_description text becomes the message; admin_consent=False without an error
            // gives a fixed message.
            Assert.Equal("/Home/Error?RequestId=Error%3A%20The%20admin%20declined",
                await RedirectOf("/Home/ProcessCode?error=access_denied&error_description=The%20admin%20declined&state=1"));
            Assert.Equal("/Home/Error?RequestId=Error%3A%20The%20admin%20consent%20operation%20failed",
                await RedirectOf($"/Home/ProcessCode?tenant={Guid.NewGuid()}&admin_consent=False&state=1"));
        }
    }
}
