using CBMain.Models;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Graph;
using Microsoft.Graph.Models;
using Microsoft.Identity.Client;
using MySql.Data.MySqlClient;


namespace CBMain.Controllers
{
    public class HomeController : Controller
    {
        private readonly ILogger<HomeController> _logger;
        /// <summary>
        /// Each request gets a new controller instance, so these fields hold nothing between
        /// Onboard and ProcessCode. ProcessCode rebuilds them from state, and helper methods such
        /// as InsertRowInUserBDetails read them instead of taking parameters.
        /// </summary>
        public int UserType;
        /// <summary>
        /// Static and shared by all requests. Its directory must exist and be writable by the
        /// process, or WriteLog silently returns false.
        /// </summary>
        public static string logFile = "/var/log/CloudBackup/CBMain.log";
        private readonly IConfiguration _configuration;
        public int rootID;
        public string dbName = string.Empty;
        public string accessCode = string.Empty;
        public string tenantId = string.Empty;
        public HomeController(ILogger<HomeController> logger, IConfiguration configuration)
        {
            _logger = logger;
            _configuration = configuration;

        }


        /* this index is meant to Load the Web Component how for first level test */
        [HttpGet]
        public IActionResult Index(int id)
        {
            // The id is wrapped in a Token model for the view to load the web component.
            Token token = new Token(id);
            return View(token);
        }

        [HttpGet]
        public IActionResult Onboard(int id)
        {

            WriteLog("2CBMain 1: id: " + id.ToString());
            // This passes only when the master row for this id has redirectflag set.
            // UpdateMasterTable clears that flag at the end of ProcessCode, so once onboarding
            // completes, a second Onboard for the same id gets Invalid Token.
            if (CheckCallerDualDB(id))
            {
                WriteLog("CBMain 7:");
                UserType = 0;
                dbName = "db" + id.ToString();
                // The order matters. The database must exist before CreateUserDualDB grants on it,
                // and CreateTableDualDB connects as DB:User, so the grant must come before the
                // tables. Every step uses IF NOT EXISTS, so a retry after a partial failure picks
                // up where the last run stopped.
                if (CreateDatabaseDualDB(dbName))
                {
                    WriteLog("CBMain 8:");
                    if (CreateUserDualDB(dbName))
                    {
                        WriteLog("CBMain 10:");
                        if (CreateTableDualDB(dbName))
                        {
                            WriteLog("CBMain 12:");

                        }
                        else
                        {
                            WriteLog("CBMain 13:");
                            var errorViewModel = new ErrorViewModel { RequestId = "Error: Failed to create DB tables" };
                            return RedirectToAction("Error", "Home", errorViewModel);
                        }
                    }
                    else
                    {
                        WriteLog("CBMain 11:");
                        var errorViewModel = new ErrorViewModel { RequestId = "Error: Failed to create DB user" };
                        return RedirectToAction("Error", "Home", errorViewModel);
                    }

                }
                else
                {
                    WriteLog("CBMain 9:");
                    var errorViewModel = new ErrorViewModel { RequestId = "Error: Database creation failed" };
                    return RedirectToAction("Error", "Home", errorViewModel);
                }

                //Tenant Id, Admin String attached to the redirection uri later to be retrieved as state attribute.
                string requestData = id.ToString();
                // Only logged; the consent request below uses its own fixed redirect address.
                var currentUri = UriHelper.BuildAbsolute(this.Request.Scheme, this.Request.Host,path: "/Home/ProcessCode");
                WriteLog("CBMain 14: currentUri: " + currentUri);
                string authorizationRequest = String.Empty;
                try
                {
                    // State carries only the login id, and the consent endpoint sends it back
                    // unchanged to ProcessCode. The .default scope asks for the Graph permissions
                    // configured for the app. A missing AzureAd:ClientId makes EscapeDataString
                    // throw, which the catch turns into an error page.
                    authorizationRequest =
                    string.Format(
                        "{0}organizations/v2.0/adminconsent?client_id={1}&redirect_uri={2}&state={3}&scope={4}",
                        "https://login.microsoftonline.com/",
                        Uri.EscapeDataString(_configuration["AzureAd:ClientId"]),
                        Uri.EscapeDataString("https://portal.example/Home/ProcessCode"),
                        Uri.EscapeDataString(requestData), // adding Tenant Id, Admin info to be attached in the redirection uri, OAuth2 RFC supports async request using state param.
                        Uri.EscapeDataString("https://graph.microsoft.com/.default"));
                }
                catch (Exception ex)
                {
                    var errorViewModel = new ErrorViewModel { RequestId = "Error: Exception - " + ex.Message };
                    return RedirectToAction("Error", "Home", errorViewModel);
                }
                
                WriteLog("authorizationRequest: "+ authorizationRequest);
                TempData["state"] = requestData; // ProcessCode takes only the state that this browser's onboarding sent
                return Redirect(authorizationRequest);
            }
            else
            {
                var errorViewModel = new ErrorViewModel { RequestId = "Error: Invalid Token" };
                return RedirectToAction("Error", "Home", errorViewModel);            
            }
        }



        public IActionResult Success()
        {
            return View();
        }
        /// <summary>
        /// This action takes no arguments. The Redirect(string) calls elsewhere resolve to the base
        /// Controller method, not to this one.
        /// </summary>
        public IActionResult Redirect()
        {
            return Redirect("http://203.0.113.10/emailbackupsetup");
        }
        public IActionResult Privacy()
        {
            return View();
        }

        /// <summary>
        /// RedirectToAction passes the model's RequestId as a query value, and this action binds it
        /// back. Caching is disabled so each error page shows its own message.
        /// </summary>
        [ResponseCache(Duration = 0, Location = ResponseCacheLocation.None, NoStore = true)]
        public IActionResult Error(ErrorViewModel err)
        {
            return View(err);
        }


        public async Task<IActionResult> ProcessCode(string tenant, string error, string error_description, bool admin_consent, string state)
        {
            WriteLog("CBMain 14:");
            // The state parameter carries only the login id that Onboard sent. If it is missing or
            // not an integer, int.Parse throws before any of the checks below run.
            int loginId = int.Parse(state);
            UserType = 0;
            // This must derive the same name as Onboard, for example id 42 gives "db42", so the
            // token and user list land in the database created there.
            dbName = "db" + loginId.ToString();
            rootID = loginId;


            // A declined or failed consent arrives with error and error_description set. It is
            // checked before admin_consent so the provider's message is the one shown.
            if (error != null)
            {
                WriteLog("CBMain 15:");
                TempData["ErrorMessage"] = error_description;
                var errorViewModel = new ErrorViewModel { RequestId = "Error: " + error_description };
                return RedirectToAction("Error", "Home", errorViewModel);
            }

            if (!admin_consent)
            {
                WriteLog("CBMain 16:");
                TempData["ErrorMessage"] = "The admin consent operation failed.";
                var errorViewModel = new ErrorViewModel { RequestId = "Error: The admin consent operation failed" };
                return RedirectToAction("Error", "Home", errorViewModel);
            }


            // TempData keeps "state" for one read, so this check passes only once per Onboard
            // redirect in the same browser. A repeated or forged callback, or one from another
            // browser session, ends here with Invalid Token.
            if (TempData["state"] as string != state)
            {
                var errorViewModel = new ErrorViewModel { RequestId = "Error: Invalid Token" };
                return RedirectToAction("Error", "Home", errorViewModel);
            }

            WriteLog("CBMain 17:");
            tenantId = tenant;
            await GetAccessToken(tenant);
            // An empty accessCode covers three cases: no token was obtained, an exception was
            // swallowed, or the token could not be stored.
            if (accessCode == string.Empty)
            {
                var errorViewModel = new ErrorViewModel { RequestId = "Error: Failed to get and store the access token" };
                return RedirectToAction("Error", "Home", errorViewModel);
            }

            // Update the database DB details
            AuthTenant tenantInfo = new AuthTenant
            {
                Id = rootID,
                UserType = UserType,
                DbName = dbName,
                TenantId = tenant,
                AccessCode = accessCode

            };

            WriteLog("CBMain 18:");
            await CreateGraphService(tenantInfo);

            return Redirect("http://203.0.113.10/emailbackupsetup");

        }

        /// <summary>
        /// Gets an app-only Graph token for the consenting tenant through the client credentials
        /// flow. The authority is the AzureAd:Instance value with the tenant id appended directly,
        /// so Instance must end with a slash. Exceptions are swallowed, so the caller sees failure
        /// only as accessCode left empty.
        /// </summary>
        private async Task GetAccessToken(string tID)
        {
            try
            {
                string[] scopes = new string[] { "https://graph.microsoft.com/.default" };
                var authority = _configuration["AzureAd:Instance"] + tID;
                IConfidentialClientApplication confidentialClientApplication = ConfidentialClientApplicationBuilder.Create(_configuration["AzureAd:ClientId"])
                .WithAuthority(new Uri(authority), true)
                .WithRedirectUri("https://localhost:7270")
                .WithClientSecret(_configuration["AzureAd:ClientSecret"])
                .Build();

                AuthenticationResult result = await confidentialClientApplication
                .AcquireTokenForClient(scopes)
                .ExecuteAsync();
                accessCode = result.AccessToken;

                // InsertRowInUserBDetails reads tenantId, accessCode and UserType from the fields.
                // All three must be set before this call, which is why tenantId is assigned in
                // ProcessCode before the await and accessCode just above.
                if (!InsertRowInUserBDetails(_configuration["DB:RemoteServer"], dbName, rootID))
                {
                    // Clearing accessCode is how this failure reaches ProcessCode, because the
                    // method returns nothing.
                    accessCode = string.Empty; // not stored: ProcessCode stops as when no token is got
                }
            }
            catch (Exception ex) { 
            
            }

        }

        /// <summary>
        /// Lists every user in the tenant, 100 per page, and keeps only those whose mailbox
        /// settings can be read. Type is 0 for Member and 1 for Guest; any other or null userType
        /// stays 0. Exceptions from the user listing itself are not caught here.
        /// </summary>
        public async Task<bool> CreateGraphService(AuthTenant authTenant)
        {
            CustomTokenCredential customTokenCredential = new CustomTokenCredential(authTenant.AccessCode);
            // The client sends the token already obtained instead of acquiring its own.
            // Graph:BaseUrl decides which Graph endpoint is called.
            GraphServiceClient graphServiceClient = new GraphServiceClient(customTokenCredential, null, _configuration["Graph:BaseUrl"]);
            var result = await graphServiceClient.Users.GetAsync((config) =>
            {
                config.QueryParameters.Top = 100;
                // Mail can be null for users without a mail address, and it is stored as null in
                // useremail.
                config.QueryParameters.Select = new[] { "id", "displayName", "mail", "usertype", "userPrincipalName", "accountEnabled" };
            });

            List<User> users = new List<User>(result.Value);
            // Graph returns a next link until the last page. The loop follows each one and appends
            // its users, so a tenant with 250 users takes three requests.
            while (result.OdataNextLink != null)
            {
                // The next link already carries the paging and select options from the first
                // request, so no config is passed again.
                result = await graphServiceClient.Users.WithUrl(result.OdataNextLink).GetAsync();
                users.AddRange(result.Value);
            }

            List<UserDetails> UserList = new List<UserDetails>();


            foreach (var user in users)
            {
                int type = 0;
                try
                {
                    // The result is discarded. The call serves as a probe, and users whose mailbox
                    // settings request throws are skipped by the catch below.
                    await graphServiceClient.Users[user.Id].MailboxSettings.GetAsync();
                    if (user.UserType == "Member")
                    {
                        type = 0;
                    }
                    else if (user.UserType == "Guest")
                    {
                        type = 1;
                    }
                    UserList.Add(new UserDetails
                    {
                        Id = user.Id,
                        Name = user.DisplayName,
                        Email = user.Mail,
                        Type = type
                    });
                }
                catch (Exception e)
                {
                    // Any failure for a single user, including throttling, drops only that user
                    // from UserList. The remaining users are still stored.
                    continue;
                }

            }

            // Populate all the users detail in the user table in db YYY
            string userConnectionString = $"Server={_configuration["DB:RemoteServer"]};Port={_configuration["DB:Port"]};Database={dbName};Uid={_configuration["DB:User"]};Pwd={_configuration["DB:Password"]};";
            // All rows go in one transaction. If one insert fails, none are stored and the
            // exception leaves this method before the master table is updated.
            InsertRowInUserList(userConnectionString, UserList, rootID);

            // Update the master table (Redirect flag is set to 0 and Authenticated is set to 1)
            UpdateMasterTable(rootID);

            return true;
        }

        /* update the LoginId for which user account is authicated and update the accesscode and Tenantid, and usertype */
        public bool InsertRowInUserBDetails(string server, string dbName, int id)
        {
            bool retVal = false;


            string userConnectionString = $"Server={server};Port={_configuration["DB:Port"]};Database={dbName};Uid={_configuration["DB:User"]};Pwd={_configuration["DB:Password"]};";
            using (MySqlConnection userConnection = new MySqlConnection(userConnectionString))
            {
                // Open the connection
                userConnection.Open(); // Open the connection to the database

                try
                {
                    string sql = "INSERT INTO userbdetails (loginid, usertype, tid, acode, dateupdated) VALUES (@id,@type,@tid,@ac,@date);";
                    // A UserType of 1 uses an insert without tid, leaving it NULL, and @tid is
                    // added only for type 0. Onboard and ProcessCode always set 0.
                    if (UserType == 1)
                    {
                        sql = "INSERT INTO userbdetails (loginid, usertype, acode, dateupdated) VALUES (@id,@type,@ac,@date);";
                    }

                    MySqlCommand cmd = new MySqlCommand(sql, userConnection);
                    cmd.Parameters.AddWithValue("@id", id);
                    cmd.Parameters.AddWithValue("@type", UserType);
                    if (UserType == 0)
                    {
                        cmd.Parameters.AddWithValue("@tid", tenantId);
                    }
                    cmd.Parameters.AddWithValue("@ac", accessCode);
                    DateTime curTime = DateTime.Now;
                    cmd.Parameters.AddWithValue("@date", curTime);

                    int rowsAffected = cmd.ExecuteNonQuery();

                    // A single-row insert reports 1 affected row on success.
                    if (rowsAffected > 0)
                    {
                        retVal = true;
                    }
                    else
                    {
                        retVal = false; // Insertion failed
                    }
                    try
                    {
                        cmd.Dispose();
                    }
                    catch { }

                }
                catch (Exception ex)
                {
                    retVal = false;
                }

                try
                {
                    userConnection.Close(); // Close the connection after the insertion
                }
                catch { }
                // Dispose of the connection and related resources when done
                return retVal;
            } // The using statement ensures proper disposal of the connection
        }


        public bool InsertRowInUserList(string connectionString, List<UserDetails> userList, int LoginId)
        {
            bool retVal = false;
            using (MySqlConnection connection = new MySqlConnection(connectionString))
            {
                connection.Open();
                // The same command and parameter objects are reused for every user, with only the
                // values replaced. All rows share one transaction, so the table receives either
                // the whole list or nothing. An empty list commits no rows.
                using (MySqlTransaction transaction = connection.BeginTransaction())
                {
                    using (MySqlCommand cmd = connection.CreateCommand())
                    {
                        cmd.Transaction = transaction;
                        cmd.CommandText = "INSERT INTO userlist (loginid, userid, useremail, name, type, active, selected, dateupdated) " +
                            "VALUES (@loginid, @userid, @uemail, @name, @type, @active, @selected, @udate)";

                        cmd.Parameters.Add("@loginid", MySqlDbType.Int32);
                        cmd.Parameters.Add("@userid", MySqlDbType.VarChar);
                        cmd.Parameters.Add("@uemail", MySqlDbType.VarChar);
                        cmd.Parameters.Add("@name", MySqlDbType.VarChar);
                        cmd.Parameters.Add("@type", MySqlDbType.Int32);
                        cmd.Parameters.Add("@active", MySqlDbType.UByte);
                        cmd.Parameters.Add("@selected", MySqlDbType.UByte);
                        cmd.Parameters.Add("@udate", MySqlDbType.Timestamp);

                        // One timestamp is taken for the whole batch, so every row from a run has
                        // the same dateupdated.
                        DateTime currentSystemDateTime = DateTime.Now;
                        try
                        {
                            foreach (var user in userList)
                            {

                                cmd.Parameters["@loginid"].Value = LoginId;
                                cmd.Parameters["@userid"].Value = user.Id;
                                cmd.Parameters["@uemail"].Value = user.Email;
                                cmd.Parameters["@name"].Value = user.Name;
                                cmd.Parameters["@type"].Value = user.Type;
                                // Each listed user starts as active and not selected.
                                cmd.Parameters["@active"].Value = true;
                                cmd.Parameters["@selected"].Value = false;
                                cmd.Parameters["@udate"].Value = currentSystemDateTime;

                                cmd.ExecuteNonQuery();
                            }
                            transaction.Commit();
                        }
                        catch
                        {
                            // Rollback undoes the rows inserted so far, and the rethrow lets the
                            // caller see the failure.
                            transaction.Rollback();
                            throw;
                        }
                    }
                }
                try
                {
                    connection.Close();
                }
                catch { }
            }
            return retVal;
        }


        /// <summary>
        /// Reads the master useraccountos row for the id on the remote server. It returns true only
        /// if a row exists and the last row read has redirectflag set; no row or any exception
        /// gives false.
        /// </summary>
        public bool CheckCallerDualDB(int id)
        {
            bool retVal = false;
            string connectionString = $"Server={_configuration["DB:RemoteServer"]};Port={_configuration["DB:Port"]};Database={_configuration["DB:RemoteRootDatabase"]};Uid={_configuration["DB:RemoteRootUser"]};Pwd={_configuration["DB:RemoteRootPassword"]};";
            using (MySqlConnection connection = new MySqlConnection(connectionString))
            {
                WriteLog("CBMain 2: connection: " + _configuration["DB:RemoteServer"]);
                try
                {
                    // A failed Open is only logged here. The query below then throws on the closed
                    // connection and is caught, so the method still returns false.
                    connection.Open(); // Open the connection to the database
                }
                catch (Exception ex)
                {
                    WriteLog("CBMain 2: ex: " + ex.Message);
                    retVal = false;
                }
                try
                {
                    string sql = "SELECT * FROM useraccountos WHERE id=@id;";
                    using (MySqlCommand command = new MySqlCommand(sql, connection))
                    {
                        command.Parameters.AddWithValue("@id", id);
                        using (MySqlDataReader reader = command.ExecuteReader())
                        {
                            if (!reader.HasRows) //emply list
                            {

                                retVal = false;
                                WriteLog("CBMain4: ret: false");
                            }
                            else
                            {
                                // If several rows match the id, the last one read decides the
                                // result.
                                while (reader.Read())
                                {
                                    bool redirectFlag = reader.GetBoolean("redirectflag");
                                    if (!redirectFlag)
                                    {
                                        WriteLog("CBMain5: ret: false");
                                        retVal = false;
                                    }
                                    else
                                    {
                                        WriteLog("CBMain6: ret: true");
                                        retVal = true;
                                    }

                                }
                            }

                            try
                            {
                                command.Dispose();
                            }
                            catch { }
                        }

                    }

                }
                catch (Exception ex)
                {
                    WriteLog("CBMain3: ex: " + ex.Message);
                    retVal = false;
                }

                try
                {
                    connection.Close();
                }
                catch { }

                return retVal;

            } // The using statement ensures proper disposal of the connection

        }

        /// <summary>
        /// Connects with no default database, because the target database may not exist yet. IF NOT
        /// EXISTS makes a repeat call for an existing database succeed.
        /// </summary>
        public bool CreateDatabaseDualDB(string dbName)
        {
            string connectionString = $"Server={_configuration["DB:RemoteServer"]};Port={_configuration["DB:Port"]};Uid={_configuration["DB:RemoteRootUser"]};Pwd={_configuration["DB:RemoteRootPassword"]};";
            bool retVal = false;
            using (MySqlConnection connection = new MySqlConnection(connectionString))
            {


                try
                {
                    connection.Open();
                    // Backticks quote the name. Onboard passes "db" followed by the integer id,
                    // for example db42.
                    string createDbSql = @"CREATE DATABASE IF NOT EXISTS `" + dbName + "`;";    // Create the database if it doesn't exist
                    string grantSql = $"GRANT ALL PRIVILEGES ON `{dbName}`.* TO '{_configuration["DB:RemoteRootUser"]}'@'%';";   // Grant privileges to the user
                    string flushSql = "FLUSH PRIVILEGES;";

                    using (MySqlCommand cmd = new MySqlCommand(createDbSql, connection))   // Execute the SQL commands
                    {
                        cmd.ExecuteNonQuery();
                        WriteLog("CDBDDB1: DB created");
                        retVal = true;
                    }
                }
                catch (Exception ex)
                {
                    WriteLog("CDBDDB2: ex: " + ex.Message);
                }
                try
                {
                    connection.Close();
                }
                catch
                {
                    WriteLog("CDBDDB3: DB exception");
                }

                return retVal;
            }
        }

        /// <summary>
        /// Runs as DB:RootUser, which needs rights to create users and grant privileges. One shared
        /// DB:User account receives a grant on every per-login database.
        /// </summary>
        public bool CreateUserDualDB(string dbName)
        {

            string connectionString = $"Server={_configuration["DB:RemoteServer"]};Port={_configuration["DB:Port"]};Uid={_configuration["DB:RootUser"]};Pwd={_configuration["DB:RootPassword"]};";
            using (MySqlConnection connection = new MySqlConnection(connectionString))
            {
                bool retVal = false;
                try
                {

                    connection.Open();

                    // For a user that already exists, CREATE USER IF NOT EXISTS leaves the
                    // existing password unchanged. A changed DB:Password therefore does not reach
                    // an account created earlier.
                    string createUserSql = $"CREATE USER IF NOT EXISTS '{_configuration["DB:User"]}'@'%' IDENTIFIED BY '{_configuration["DB:Password"]}';";
                    string grantSql = $"GRANT ALL PRIVILEGES ON `{dbName}`.* TO '{_configuration["DB:User"]}'@'%';";   // Grant privileges to the user
                    string flushSql = "FLUSH PRIVILEGES;";

                    using (MySqlCommand cmd = new MySqlCommand(createUserSql, connection))   // Execute the SQL commands
                    {
                        cmd.ExecuteNonQuery();
                        WriteLog("CUDDB1: User created");
                        cmd.CommandText = grantSql;
                        cmd.ExecuteNonQuery();  // Executing the SQL Grant privileges to the user
                        cmd.CommandText = flushSql;
                        // FLUSH PRIVILEGES reloads the grant tables so the new grant applies
                        // before CreateTableDualDB connects as this user.
                        cmd.ExecuteNonQuery();     // Reload the grant tables

                        cmd.Dispose();
                        retVal = true;
                        WriteLog("CUDDB1: User created and granted privileges successfully ");

                    }
                }
                catch (Exception ex)
                {
                    WriteLog("CUDDB2: ex: " + ex.Message);
                }
                try
                {
                    connection.Close();
                }
                catch { }
                return retVal;
            }
        }


        /// <summary>
        /// Creates the per-login tables while connected as DB:User. Each table has its own try, and
        /// the first failure returns false with the earlier tables left in place. IF NOT EXISTS
        /// never changes a table that already exists, so column changes here do not reach existing
        /// databases.
        /// </summary>
        public bool CreateTableDualDB(string dbName)
        {
            bool status = true;
            string connectionString = $"Server={_configuration["DB:RemoteServer"]};Port={_configuration["DB:Port"]};Database={dbName};Uid={_configuration["DB:User"]};Pwd={_configuration["DB:Password"]};";
            using (MySqlConnection connection = new MySqlConnection(connectionString))
            {

                // Open is outside any try, so a connection failure throws to Onboard instead of
                // returning false.
                connection.Open();

                /* List of Tables BEG */

                /* 1. userBDetails */

                try
                {
                    // acode holds the Graph access token stored by InsertRowInUserBDetails. tid
                    // holds the tenant id, which is left NULL for UserType 1.
                    string createTableQuery1 = @"
                CREATE TABLE IF NOT EXISTS `userbdetails` (
                    id INT AUTO_INCREMENT PRIMARY KEY,
                    loginid INT NOT NULL,    
                    usertype TINYINT(1) NOT NULL,
                    tid VARCHAR(100),
                    acode BLOB,
                    datecreated DATETIME DEFAULT CURRENT_TIMESTAMP,
                    dateupdated DATETIME
                );";

                    using (MySqlCommand cmd = new MySqlCommand(createTableQuery1, connection))
                    {
                        cmd.ExecuteNonQuery();
                        try
                        {
                            cmd.Dispose();
                        }
                        catch { }
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Error creating table: " + ex.Message);
                    return false;
                }

                /* 2. userlist */

                try
                {
                    string createTableQuery2 = @"
                CREATE TABLE IF NOT EXISTS `userlist` (
                    id INT AUTO_INCREMENT PRIMARY KEY,
                    loginid INT NOT NULL,
                    userid VARCHAR(100),
                    useremail VARCHAR(100),
                    name VARCHAR(100),
                    type INT,
                    active TINYINT(1),
                    selected TINYINT(1),
                    datecreated DATETIME DEFAULT CURRENT_TIMESTAMP,
                    dateupdated DATETIME
                );";

                    using (MySqlCommand cmd = new MySqlCommand(createTableQuery2, connection))
                    {
                        cmd.ExecuteNonQuery();
                        try
                        {
                            cmd.Dispose();
                        }
                        catch { }
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Error creating table: " + ex.Message);
                    return false;
                }

                /* 3. usermailsettings */

                try
                {
                    // This table includes frequency, while the same table in CreateTable for the
                    // local server does not.
                    string createTableQuery3 = @"
                CREATE TABLE IF NOT EXISTS `usermailsettings` (
                    id INT AUTO_INCREMENT PRIMARY KEY,
                    loginid INT NOT NULL,    
                    email TINYINT(1),
                    con TINYINT(1),
                    cal TINYINT(1),
                    task TINYINT(1),
                    note TINYINT(1),
                    frequency TINYINT(1),
                    datecreated DATETIME DEFAULT CURRENT_TIMESTAMP,
                    dateupdated DATETIME
                );";

                    using (MySqlCommand cmd = new MySqlCommand(createTableQuery3, connection))
                    {
                        cmd.ExecuteNonQuery();
                        try
                        {
                            cmd.Dispose();
                        }
                        catch { }
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Error creating table: " + ex.Message);
                    return false;
                }

                /* 4. userbackupmain */

                try
                {
                    string createTableQuery4 = @"
                CREATE TABLE IF NOT EXISTS `userbackupmain` (
                    id INT AUTO_INCREMENT PRIMARY KEY,
                    loginid INT NOT NULL,  
                    userid INT NOT NULL,
                    sflag TINYINT(1),
                    eflag TINYINT(1) DEFAULT '0',
                    stime DATETIME DEFAULT CURRENT_TIMESTAMP,
                    etime DATETIME DEFAULT NULL,
                    utime DATETIME DEFAULT CURRENT_TIMESTAMP,
                    mailcount INT DEFAULT 0,
                    totalcount INT DEFAULT 0,
                    foldername VARCHAR(500)
                   
                    
                );";

                    using (MySqlCommand cmd = new MySqlCommand(createTableQuery4, connection))
                    {
                        cmd.ExecuteNonQuery();
                        try
                        {
                            cmd.Dispose();
                        }
                        catch { }

                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Error creating table: " + ex.Message);
                    return false;
                }




                // 5. userbackupmailfolders
                try
                {
                    string createTableQuery = @"
                CREATE TABLE IF NOT EXISTS `userbackupmailfolders` (
                    id INT AUTO_INCREMENT PRIMARY KEY,
                    loginid INT NOT NULL,  
                    userid INT NOT NULL,
                    backupmainid INT NOT NULL,  
                    sflag TINYINT(1),
                    eflag TINYINT(1) DEFAULT '0',
                    stime DATETIME DEFAULT CURRENT_TIMESTAMP,
                    etime DATETIME,
                    mailcount INT,
                    foldername VARCHAR(500),
                    totalcount INT,
                    deltatoken BLOB
                    
                );";

                    using (MySqlCommand cmd = new MySqlCommand(createTableQuery, connection))
                    {
                        cmd.ExecuteNonQuery();

                        try
                        {
                            cmd.Dispose();
                        }
                        catch { }

                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Error creating table: " + ex.Message);
                    return false;
                }




                // 6. userbackupcontacts
                try
                {
                    string createTableQuery = @"
                CREATE TABLE IF NOT EXISTS `userbackupcontacts` (
                    id INT AUTO_INCREMENT PRIMARY KEY,
                    loginid INT NOT NULL,  
                    userid INT NOT NULL,
                    backupmainid INT NOT NULL,  
                    sflag TINYINT(1),
                    eflag TINYINT(1) DEFAULT '0',
                    stime DATETIME DEFAULT CURRENT_TIMESTAMP,
                    etime DATETIME,
                    contactcount INT,
                    contactfoldername VARCHAR(500),
                    totalcount INT,
                    deltatoken BLOB
                    
                );";

                    using (MySqlCommand cmd = new MySqlCommand(createTableQuery, connection))
                    {
                        cmd.ExecuteNonQuery();

                        try
                        {
                            cmd.Dispose();
                        }
                        catch { }

                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Error creating table: " + ex.Message);
                    return false;
                }



                // 7. userbackupcalendars
                try
                {
                    string createTableQuery = @"
                CREATE TABLE IF NOT EXISTS `userbackupcalendars` (
                    id INT AUTO_INCREMENT PRIMARY KEY,
                    loginid INT NOT NULL,  
                    userid INT NOT NULL,
                    backupmainid INT NOT NULL,  
                    sflag TINYINT(1),
                    eflag TINYINT(1) DEFAULT '0',
                    stime DATETIME DEFAULT CURRENT_TIMESTAMP,
                    etime DATETIME,
                    calendarcount INT,
                    calendarfoldername VARCHAR(500),
                    totalcount INT,
                    deltatoken BLOB
                    
                );";

                    using (MySqlCommand cmd = new MySqlCommand(createTableQuery, connection))
                    {
                        cmd.ExecuteNonQuery();

                        try
                        {
                            cmd.Dispose();
                        }
                        catch { }

                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Error creating table: " + ex.Message);
                    return false;
                }





                /* List of Tables END */
                try
                {
                    connection.Close();
                }
                catch { }
                return status;
            } // The using statement ensures proper disposal of the connection
        }


        /// <summary>
        /// Same check as CheckCallerDualDB, but against the master database on DB:LocalServer. Here
        /// Open is outside the try, so a connection failure throws instead of returning false.
        /// </summary>
        public bool CheckCaller(int id)
        {
            bool retVal = false;
            string connectionString = $"Server={_configuration["DB:LocalServer"]};Port={_configuration["DB:Port"]};Database={_configuration["DB:LocalRootDatabase"]};Uid={_configuration["DB:LocalRootUser"]};Pwd={_configuration["DB:LocalRootPassword"]};";
            using (MySqlConnection connection = new MySqlConnection(connectionString))
            {
                WriteLog("CBMain 2: connection: " + connection.ToString());
                connection.Open(); // Open the connection to the database
                try
                {
                    string sql = "SELECT * FROM useraccountos WHERE id=@id;";
                    using (MySqlCommand command = new MySqlCommand(sql, connection))
                    {
                        command.Parameters.AddWithValue("@id", id);
                        using (MySqlDataReader reader = command.ExecuteReader())
                        {
                            if (!reader.HasRows) //emply list
                            {

                                retVal = false;
                                WriteLog("CBMain4: ret: false");
                            }
                            else
                            {
                                while (reader.Read())
                                {
                                    bool redirectFlag = reader.GetBoolean("redirectflag");
                                    if (!redirectFlag)
                                    {
                                        WriteLog("CBMain5: ret: false");
                                        retVal = false;
                                    }
                                    else
                                    {
                                        WriteLog("CBMain6: ret: true");
                                        retVal = true;
                                    }

                                }
                            }

                            try
                            {
                                command.Dispose();
                            }
                            catch { }
                        }

                    }

                }
                catch (Exception ex)
                {
                    WriteLog("CBMain3: ex: " + ex.Message);
                    retVal = false;
                }

                try
                {
                    connection.Close();
                }
                catch { }
                return retVal;

            } // The using statement ensures proper disposal of the connection

        }
        /// <summary>
        /// Local-server counterpart of CreateDatabaseDualDB. All errors are swallowed and reported
        /// only as false.
        /// </summary>
        public bool CreateDatabase(string dbName)
        {
            string connectionString = $"Server={_configuration["DB:LocalServer"]};Port={_configuration["DB:Port"]};Uid={_configuration["DB:LocalRootUser"]};Pwd={_configuration["DB:LocalRootPassword"]};";
            bool retVal = false;
            using (MySqlConnection connection = new MySqlConnection(connectionString))
            {


                try
                {
                    connection.Open();
                    string createDbSql = @"CREATE DATABASE IF NOT EXISTS `" + dbName + "`;";    // Create the database if it doesn't exist
                    using (MySqlCommand cmd = new MySqlCommand(createDbSql, connection))   // Execute the SQL commands
                    {
                        cmd.ExecuteNonQuery();
                        retVal = true;
                    }
                }
                catch (Exception ex) { }
                try
                {
                    connection.Close();
                }
                catch { }

                return retVal;
            }
        }

        /// <summary>
        /// Local-server counterpart of CreateUserDualDB. It runs as DB:LocalRootUser, not
        /// DB:RootUser, and it writes no log.
        /// </summary>
        public bool CreateUser(string dbName)
        {

            string connectionString = $"Server={_configuration["DB:LocalServer"]};Port={_configuration["DB:Port"]};Uid={_configuration["DB:LocalRootUser"]};Pwd={_configuration["DB:LocalRootPassword"]};";
            using (MySqlConnection connection = new MySqlConnection(connectionString))
            {
                bool retVal = false;
                try
                {

                    connection.Open();

                    string createUserSql = $"CREATE USER IF NOT EXISTS '{_configuration["DB:User"]}'@'%' IDENTIFIED BY '{_configuration["DB:Password"]}';";
                    string grantSql = $"GRANT ALL PRIVILEGES ON `{dbName}`.* TO '{_configuration["DB:User"]}'@'%';";   // Grant privileges to the user
                    string flushSql = "FLUSH PRIVILEGES;";

                    using (MySqlCommand cmd = new MySqlCommand(createUserSql, connection))   // Execute the SQL commands
                    {
                        cmd.ExecuteNonQuery();
                        cmd.CommandText = grantSql;
                        cmd.ExecuteNonQuery();  // Executing the SQL Grant privileges to the user
                        cmd.CommandText = flushSql;
                        cmd.ExecuteNonQuery();     // Reload the grant tables

                        cmd.Dispose();
                        retVal = true;

                    }
                }
                catch (Exception ex)
                {
                }
                try
                {
                    connection.Close();
                }
                catch { }
                return retVal;
            }
        }


        /// <summary>
        /// Local-server counterpart of CreateTableDualDB. Its usermailsettings table has no
        /// frequency column.
        /// </summary>
        public bool CreateTable(string dbName)
        {
            bool status = true;
            string connectionString = $"Server={_configuration["DB:LocalServer"]};Port={_configuration["DB:Port"]};Database={dbName};Uid={_configuration["DB:User"]};Pwd={_configuration["DB:Password"]};";
            using (MySqlConnection connection = new MySqlConnection(connectionString))
            {

                connection.Open();

                /* List of Tables BEG */

                /* 1. userBDetails */

                try
                {
                    string createTableQuery1 = @"
                CREATE TABLE IF NOT EXISTS `userbdetails` (
                    id INT AUTO_INCREMENT PRIMARY KEY,
                    loginid INT NOT NULL,    
                    usertype TINYINT(1) NOT NULL,
                    tid VARCHAR(100),
                    acode BLOB,
                    datecreated DATETIME DEFAULT CURRENT_TIMESTAMP,
                    dateupdated DATETIME
                );";

                    using (MySqlCommand cmd = new MySqlCommand(createTableQuery1, connection))
                    {
                        cmd.ExecuteNonQuery();
                        try
                        {
                            cmd.Dispose();
                        }
                        catch { }
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Error creating table: " + ex.Message);
                    return false;
                }

                /* 2. userlist */

                try
                {
                    string createTableQuery2 = @"
                CREATE TABLE IF NOT EXISTS `userlist` (
                    id INT AUTO_INCREMENT PRIMARY KEY,
                    loginid INT NOT NULL,
                    userid VARCHAR(100),
                    useremail VARCHAR(100),
                    name VARCHAR(100),
                    type INT,
                    active TINYINT(1),
                    selected TINYINT(1),
                    datecreated DATETIME DEFAULT CURRENT_TIMESTAMP,
                    dateupdated DATETIME
                );";

                    using (MySqlCommand cmd = new MySqlCommand(createTableQuery2, connection))
                    {
                        cmd.ExecuteNonQuery();
                        try
                        {
                            cmd.Dispose();
                        }
                        catch { }
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Error creating table: " + ex.Message);
                    return false;
                }

                /* 3. usermailsettings */

                try
                {
                    string createTableQuery3 = @"
                CREATE TABLE IF NOT EXISTS `usermailsettings` (
                    id INT AUTO_INCREMENT PRIMARY KEY,
                    loginid INT NOT NULL,    
                    email TINYINT(1),
                    con TINYINT(1),
                    cal TINYINT(1),
                    task TINYINT(1),
                    note TINYINT(1),
                    datecreated DATETIME DEFAULT CURRENT_TIMESTAMP,
                    dateupdated DATETIME
                );";

                    using (MySqlCommand cmd = new MySqlCommand(createTableQuery3, connection))
                    {
                        cmd.ExecuteNonQuery();
                        try
                        {
                            cmd.Dispose();
                        }
                        catch { }
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Error creating table: " + ex.Message);
                    return false;
                }

                /* 4. userbackupmain */

                try
                {
                    string createTableQuery4 = @"
                CREATE TABLE IF NOT EXISTS `userbackupmain` (
                    id INT AUTO_INCREMENT PRIMARY KEY,
                    loginid INT NOT NULL,  
                    userid INT NOT NULL,
                    sflag TINYINT(1),
                    eflag TINYINT(1) DEFAULT '0',
                    stime DATETIME DEFAULT CURRENT_TIMESTAMP,
                    etime DATETIME DEFAULT NULL,
                    utime DATETIME DEFAULT CURRENT_TIMESTAMP,
                    mailcount INT DEFAULT 0,
                    totalcount INT DEFAULT 0,
                    foldername VARCHAR(500)
                   
                    
                );";

                    using (MySqlCommand cmd = new MySqlCommand(createTableQuery4, connection))
                    {
                        cmd.ExecuteNonQuery();
                        try
                        {
                            cmd.Dispose();
                        }
                        catch { }

                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Error creating table: " + ex.Message);
                    return false;
                }




                // 5. userbackupmailfolders
                try
                {
                    string createTableQuery = @"
                CREATE TABLE IF NOT EXISTS `userbackupmailfolders` (
                    id INT AUTO_INCREMENT PRIMARY KEY,
                    loginid INT NOT NULL,  
                    userid INT NOT NULL,
                    backupmainid INT NOT NULL,  
                    sflag TINYINT(1),
                    eflag TINYINT(1) DEFAULT '0',
                    stime DATETIME DEFAULT CURRENT_TIMESTAMP,
                    etime DATETIME,
                    mailcount INT,
                    foldername VARCHAR(500),
                    totalcount INT,
                    deltatoken BLOB
                    
                );";

                    using (MySqlCommand cmd = new MySqlCommand(createTableQuery, connection))
                    {
                        cmd.ExecuteNonQuery();

                        try
                        {
                            cmd.Dispose();
                        }
                        catch { }

                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Error creating table: " + ex.Message);
                    return false;
                }




                // 6. userbackupcontacts
                try
                {
                    string createTableQuery = @"
                CREATE TABLE IF NOT EXISTS `userbackupcontacts` (
                    id INT AUTO_INCREMENT PRIMARY KEY,
                    loginid INT NOT NULL,  
                    userid INT NOT NULL,
                    backupmainid INT NOT NULL,  
                    sflag TINYINT(1),
                    eflag TINYINT(1) DEFAULT '0',
                    stime DATETIME DEFAULT CURRENT_TIMESTAMP,
                    etime DATETIME,
                    contactcount INT,
                    contactfoldername VARCHAR(500),
                    totalcount INT,
                    deltatoken BLOB
                    
                );";

                    using (MySqlCommand cmd = new MySqlCommand(createTableQuery, connection))
                    {
                        cmd.ExecuteNonQuery();

                        try
                        {
                            cmd.Dispose();
                        }
                        catch { }

                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Error creating table: " + ex.Message);
                    return false;
                }



                // 7. userbackupcalendars
                try
                {
                    string createTableQuery = @"
                CREATE TABLE IF NOT EXISTS `userbackupcalendars` (
                    id INT AUTO_INCREMENT PRIMARY KEY,
                    loginid INT NOT NULL,  
                    userid INT NOT NULL,
                    backupmainid INT NOT NULL,  
                    sflag TINYINT(1),
                    eflag TINYINT(1) DEFAULT '0',
                    stime DATETIME DEFAULT CURRENT_TIMESTAMP,
                    etime DATETIME,
                    calendarcount INT,
                    calendarfoldername VARCHAR(500),
                    totalcount INT,
                    deltatoken BLOB
                    
                );";

                    using (MySqlCommand cmd = new MySqlCommand(createTableQuery, connection))
                    {
                        cmd.ExecuteNonQuery();

                        try
                        {
                            cmd.Dispose();
                        }
                        catch { }

                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Error creating table: " + ex.Message);
                    return false;
                }





                /* List of Tables END */

                try
                {
                    connection.Close();
                }
                catch { }

                return status;
            } // The using statement ensures proper disposal of the connection
        }


        /// <summary>
        /// Opens and closes the log file on each call, appending one line prefixed with local time
        /// in the current culture's format. Any failure, such as a missing directory or no write
        /// permission, returns false and the message is lost.
        /// </summary>
        public static bool WriteLog(string strMessage)
        {

            try
            {
                FileStream objFilestream = new FileStream(logFile, FileMode.Append, FileAccess.Write);
                StreamWriter objStreamWriter = new StreamWriter(objFilestream);
                objStreamWriter.WriteLine(DateTime.Now.ToString() + " " + strMessage);
                objStreamWriter.Close();
                objFilestream.Close();


                return true;
            }
            catch (Exception ex)
            {
                return false;
            }


        }


        /// <summary>
        /// Marks onboarding for the id as done: redirectflag becomes 0 and authenticated becomes 1.
        /// Returns false when no row has that id, and the commit still runs in that case.
        /// </summary>
        public bool UpdateMasterTable(int LoginId)
        {
            bool retVal = false;

            string connectionString = $"Server={_configuration["DB:RemoteServer"]};Port={_configuration["DB:Port"]};Database={_configuration["DB:RemoteRootDatabase"]};Uid={_configuration["DB:RemoteRootUser"]};Pwd={_configuration["DB:RemoteRootPassword"]};";
            using (MySqlConnection connection = new MySqlConnection(connectionString))
            {
                connection.Open();
                MySqlTransaction transaction = connection.BeginTransaction();
                try
                {
                    string sql = "UPDATE useraccountos SET redirectflag=@one, authenticated=@two WHERE id=@id;";
                    using (MySqlCommand cmd = new MySqlCommand(sql, connection, transaction))
                    {
                        cmd.Parameters.AddWithValue("@id", LoginId);
                        cmd.Parameters.AddWithValue("@one", 0);
                        cmd.Parameters.AddWithValue("@two", 1);

                        int rowsAffected = cmd.ExecuteNonQuery();

                        if (rowsAffected > 0)
                        {
                            retVal = true;
                        }
                        else
                        {
                            retVal = false; // Insertion failed
                        }

                        try
                        {
                            cmd.Dispose();
                        }
                        catch { }


                        // The commit sits inside the try, so an exception from the update skips it
                        // and the change is not committed.
                        transaction.Commit();

                    }

                }
                catch (Exception ex)
                {
                    WriteLog("UMT1: ex: " + ex.Message);
                    retVal = false;

                }

                try
                {
                    connection.Close();
                }
                catch { }
                return retVal;

            }
        }
    }
}
