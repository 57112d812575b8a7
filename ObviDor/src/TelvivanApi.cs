/*
 * Logs a user on to a cookie-based time-tracking web service, then reads and changes its data.
 * Logging on posts a login form and scrapes session values from the returned page. After that,
 * JSON remote-procedure calls add or delete records and fetch a time report, and HTML list pages
 * are scraped for services, projects and customers. Every request builds a new HttpClient over the
 * one shared CookieContainer, which the constructor seeds with a random session cookie. LogOn must
 * succeed first: the request helpers throw InvalidOperationException while IsLoggedIn is false.
 * Each JSON request echoes the token, token hash and id in its "t" array, and SendApiRequest
 * replaces the token after every reply.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Net.Http;
using System.Linq;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using System.Net;
using System.Globalization;
using ObviDor.Exceptions;
using JSON;
namespace ObviDor
{
    /// <summary>
    /// Provides access to the Telvivan API.
    /// </summary>
    public class TelvivanApi
    {
        /// <summary>
        /// Shared by every HttpClientHandler created in this class, so the seeded session cookie
        /// and any cookies the server sets during logon travel with all later requests; the
        /// reference never changes, only its contents.
        /// </summary>
        private readonly CookieContainer cookies;
        /// <summary>
        /// Filled only by LogOn from the login response and sent unchanged as the third element of
        /// every "t" array; null until a successful logon.
        /// </summary>
        private string snowflakeId;
        /// <summary>
        /// Filled only by LogOn and sent as the second element of every "t" array.
        /// </summary>
        private string tokenHash;
        /// <summary>
        /// First element of every "t" array; set by LogOn, then overwritten by SendApiRequest with
        /// the value from each response's meta block, so the next request carries the latest one.
        /// </summary>
        private string token;
        /// <summary>
        /// The three lookup fields start as empty read-only wrappers so the public properties never
        /// return null before logon; each reload replaces the whole reference instead of editing
        /// the contents.
        /// </summary>
        private ReadOnlyDictionary<uint, string> services = new ReadOnlyDictionary<uint, string>(new Dictionary<uint, string>());
        private ReadOnlyDictionary<uint, string> projects = new ReadOnlyDictionary<uint, string>(new Dictionary<uint, string>());
        private ReadOnlyDictionary<uint, string> customers = new ReadOnlyDictionary<uint, string>(new Dictionary<uint, string>());

        /// <summary>
        /// Initialises a new instance of the <see cref="ObviDor.TelvivanApi"/> class.
        /// </summary>
        public TelvivanApi()
        {
            // List of default cookies.
            var randomCryptoProvider = new System.Security.Cryptography.RNGCryptoServiceProvider();

            // Sixteen random bytes become a 32-character session identifier once formatted below.
            byte[] data = new byte[16];
            randomCryptoProvider.GetBytes(data);

            // BitConverter.ToString writes uppercase hex pairs joined by hyphens, for example
            // bytes 0x0A and 0xFF become "0A-FF"; the next step strips hyphens and lowercases this
            // to "0aff".
            string phpSessionId = BitConverter.ToString(data);
            
            this.cookies = new CookieContainer();
            // Added before any request so the very first page load already presents this session
            // id; the leading dot in the domain lets the cookie go to the host and its subdomains.
            this.cookies.Add(new Cookie("PHPSESSID", phpSessionId.Replace("-", String.Empty).ToLower(), "/", ".telvivan.com"));
        }

        /// <summary>
        /// Gets the available services.
        /// </summary>
        /// <value>
        /// The services dictionary; the key contains the service ID, value holds the service name.
        /// </value>
        public ReadOnlyDictionary<uint, string> Services
        {
            get
            {
                // Returns the current snapshot; a caller holding an earlier reference keeps the
                // old contents after a reload, because reloads swap in a new dictionary.
                return this.services;
            }
        }

        /// <summary>
        /// Gets the avaliable projects.
        /// </summary>
        /// <value>
        /// The projects dictionary; the key contains the project ID, value holds the project title.
        /// </value>
        public ReadOnlyDictionary<uint, string> Projects
        {
            get
            {
                return this.projects;
            }
        }

        /// <summary>
        /// Gets the avaliable customers.
        /// </summary>
        /// <value>
        /// The customers dictionary; the key contains the customer ID, value holds the customer name.
        /// </value>
        public ReadOnlyDictionary<uint, string> Customers
        {
            get
            {
                return this.customers;
            }
        }

        /// <summary>
        /// Gets a value indicating whether the user is logged in.
        /// </summary>
        /// <value>
        /// <c>true</c> if the user is logged in; otherwise, <c>false</c>.
        /// </value>
        public bool IsLoggedIn { get; private set; }

        /// <summary>
        /// Gets the time entries from the server.
        /// </summary>
        /// <returns>The time entries from the server.</returns>
        /// <param name="fromDate">The 'from' date.</param>
        /// <param name="toDate">The end date.</param>
        /// <param name="customerId">The customer identifier to be used as a filter. Leave <c>null</c> not to filter entries by customer</param>
        /// <param name="projectId">The project identifier to be used as a filter. Leave <c>null</c> not to filter entries by project</param>
        /// <param name="serviceId">The service identifier to be used as a filter. Leave <c>null</c> not to filter entries by service</param>
        public async Task<Collection<TimeEntry>> GetTimeEntries(DateTime fromDate, DateTime toDate, uint? customerId, uint? projectId, uint? serviceId)
        {
            // Used both for the preliminary GET below and as the "l" value in the request body.
            const string GetTimeEntriesUrl = "http://telvivan.com/apps/5/times/reports/timeentries";

            // The report page is fetched first through the shared cookies, and only its success
            // status is checked. This GET is not inside a try block and does not check IsLoggedIn,
            // so an HTTP failure here surfaces as a plain HttpRequestException rather than
            // TelvivanException.
            using (var httpHandler = new HttpClientHandler { CookieContainer = this.cookies })
            using (var httpClient = new HttpClient(httpHandler))
            {
                var response = await httpClient.GetAsync(GetTimeEntriesUrl);
                response.EnsureSuccessStatusCode();
            }

            // "f" names the remote function, "p" its argument list, "t" the token trio and "l" the
            // page address. Dates go as two-digit day and month plus four-digit year, separated by
            // dots. A null filter id becomes an empty array, which applies no filter; a value
            // becomes a one-element array. The eight activeRows entries (date, customer, project,
            // service, user, note, timespan, time) set the column order that the row pattern below
            // expects. The rows are ordered by ascending date.
            JSONItem requestJson = new JSONItem(
                new[]
                {
                    new KeyValuePair<string, JSONItem>("f", new JSONItem("html_FilterBox::setFilter")),
                    new KeyValuePair<string, JSONItem>(
                        "p",
                        new JSONItem(new[]
                        {
                            new JSONItem("times-reports-timesheets"),
                            new JSONItem(new[]
                            {
                                new KeyValuePair<string, JSONItem>(
                                    "date",
                                    new JSONItem(new[]
                                    {
                                        new KeyValuePair<string, JSONItem>("from", new JSONItem(fromDate.ToString("dd.MM.yyyy"))),
                                        new KeyValuePair<string, JSONItem>("to", new JSONItem(toDate.ToString("dd.MM.yyyy"))),
                                        new KeyValuePair<string, JSONItem>("format", new JSONItem("from-to"))
                                    })),
                                new KeyValuePair<string, JSONItem>("pageLimit", new JSONItem(String.Empty)),
                                new KeyValuePair<string, JSONItem>("service", new JSONItem(serviceId.HasValue ? new[] { new JSONItem(serviceId.Value) } : new JSONItem[0])),
                                new KeyValuePair<string, JSONItem>("customer", new JSONItem(customerId.HasValue ? new[] { new JSONItem(customerId.Value) } : new JSONItem[0])),
                                new KeyValuePair<string, JSONItem>("project", new JSONItem(projectId.HasValue ? new[] { new JSONItem(projectId.Value) } : new JSONItem[0])),
                                new KeyValuePair<string, JSONItem>(
                                    "activeRows",
                                    new JSONItem(new[]
                                    {
                                        new JSONItem(new[]
                                        {
                                            new KeyValuePair<string, JSONItem>("id", new JSONItem("date")),
                                            new KeyValuePair<string, JSONItem>("isActive", new JSONItem(true))
                                        }),
                                        new JSONItem(new[]
                                        {
                                            new KeyValuePair<string, JSONItem>("id", new JSONItem("customer")),
                                            new KeyValuePair<string, JSONItem>("isActive", new JSONItem(true))
                                        }),
                                        new JSONItem(new[]
                                        {
                                            new KeyValuePair<string, JSONItem>("id", new JSONItem("project")),
                                            new KeyValuePair<string, JSONItem>("isActive", new JSONItem(true))
                                        }),
                                        new JSONItem(new[]
                                        {
                                            new KeyValuePair<string, JSONItem>("id", new JSONItem("service")),
                                            new KeyValuePair<string, JSONItem>("isActive", new JSONItem(true))
                                        }),
                                        new JSONItem(new[]
                                        {
                                            new KeyValuePair<string, JSONItem>("id", new JSONItem("user")),
                                            new KeyValuePair<string, JSONItem>("isActive", new JSONItem(true))
                                        }),
                                        new JSONItem(new[]
                                        {
                                            new KeyValuePair<string, JSONItem>("id", new JSONItem("note")),
                                            new KeyValuePair<string, JSONItem>("isActive", new JSONItem(true))
                                        }),
                                        new JSONItem(new[]
                                        {
                                            new KeyValuePair<string, JSONItem>("id", new JSONItem("timespan")),
                                            new KeyValuePair<string, JSONItem>("isActive", new JSONItem(true))
                                        }),
                                        new JSONItem(new[]
                                        {
                                            new KeyValuePair<string, JSONItem>("id", new JSONItem("time")),
                                            new KeyValuePair<string, JSONItem>("isActive", new JSONItem(true))
                                        })
                                    })),
                                new KeyValuePair<string, JSONItem>(
                                    "orderBy",
                                    new JSONItem(new[]
                                    {
                                        new KeyValuePair<string, JSONItem>("date", new JSONItem("ASC"))
                                    }))
                            }),
                            new JSONItem("html_FilterBox::getPageBrowserHTML"),
                            new JSONItem(new[] { new JSONItem("timesheets") })
                        })),
                    new KeyValuePair<string, JSONItem>(
                        "t",
                        new JSONItem(new[]
                        {
                            new JSONItem(this.token),
                            new JSONItem(this.tokenHash),
                            new JSONItem(this.snowflakeId)
                        })),
                    new KeyValuePair<string, JSONItem>("l", new JSONItem(GetTimeEntriesUrl))
                });

            // Throws InvalidOperationException if not logged in; otherwise the reply's
            // "result"."html" value holds the rendered report table.
            JSONItem responseJson = await this.SendApiRequest(requestJson);

            // Matches one table row whose class starts with "content" and captures its eight cells
            // in order. The first four cells wrap their text in an anchor, and the last four are
            // plain. Lazy quantifiers keep each group inside its own cell. Matching ignores case.
            Regex entryRegex = new Regex(@"<tr class=""content.*?"">\s*<td .*?><a .*?>(?<date>.*?)</a></td>\s*<td .*?><a .*?>(?<customer>.*?)</a></td>\s*<td .*?><a .*?>(?<project>.*?)</a></td>\s*<td .*?><a .*?>(?<service>.*?)</a></td>\s*<td .*?>(?<user>.*?)</td>\s*<td .*?>(?<note>.*?)</td>\s*<td .*?>(?<time>.*?)</td>\s*<td .*?>(?<duration>.*?)</td>", RegexOptions.IgnoreCase);

            // Newlines are removed because "." in the row pattern does not match a line break
            // without Singleline, so a row split across lines would otherwise never match.
            string html = ((string)responseJson["result"]["html"].Value).Replace("\n", String.Empty);


            Collection<TimeEntry> entries = new Collection<TimeEntry>();

            // Matches come back in document order, so the list keeps the server's ascending date
            // order; if any row fails to parse, the exception propagates and no list is returned.
            foreach (TimeEntry entry in entryRegex.Matches(html).Cast<Match>().Select(ParseTimeEntry))
            {
                entries.Add(entry);
            }

            // Empty when the table had no matching rows.
            return entries;
        }

        /// <summary>
        /// Uploads the time entry segment to Telvivan.
        /// </summary>
        /// <returns><c>true</c>, if time entry segment was uploaded, <c>false</c> otherwise.</returns>
        /// <param name="start">The start date and time.</param>
        /// <param name="end">The end date and time.</param>
        /// <param name="annotation">The description.</param>
        /// <param name="projectId">The project identifier.</param>
        /// <param name="serviceId">The service identifier.</param>
        public async Task<bool> UploadTimeSegment(DateTime start, DateTime end, string annotation, uint? projectId, uint? serviceId)
        {
            // Sent only as the "l" value; the call itself always goes to the RPC endpoint in
            // SendApiRequest.
            const string Url = "http://telvivan.com/apps/5/times";

            // Only start supplies the calendar date ("yyyy-MM-dd"); end contributes just its time
            // of day. humanTime uses a 24-hour clock, so a start at 09:05 and an end at 17:30
            // become "09:05 to 17:30". Project and service ids are sent as invariant-culture
            // strings, or null when absent. The trailing "html" string is the second argument.
            JSONItem requestJson = new JSONItem(new[]
                {
                    new KeyValuePair<string, JSONItem>("f", new JSONItem("dm_time_Time::addTime")),
                    new KeyValuePair<string, JSONItem>("l", new JSONItem(Url)),
                    new KeyValuePair<string, JSONItem>(
                        "p",
                        new JSONItem(new JSONItem[]
                        {
                              new JSONItem(new[]
                              {
                                  new KeyValuePair<string, JSONItem>("date", new JSONItem(start.ToString("yyyy-MM-dd"))),
                                  new KeyValuePair<string, JSONItem>("humanTime", new JSONItem(string.Format("{0} to {1}", start.ToString("HH:mm"), end.ToString("HH:mm")))),
                                  new KeyValuePair<string, JSONItem>("note", new JSONItem(annotation)),
                                  new KeyValuePair<string, JSONItem>("projectId", new JSONItem(projectId.HasValue ? projectId.Value.ToString(CultureInfo.InvariantCulture) : null)),
                                  new KeyValuePair<string, JSONItem>("serviceId", new JSONItem(serviceId.HasValue ? serviceId.Value.ToString(CultureInfo.InvariantCulture) : null))
                              }),
                                new JSONItem("html")
                        })),
                    new KeyValuePair<string, JSONItem>(
                        "t",
                        new JSONItem(new JSONItem[]
                        {
                            new JSONItem(this.token),
                            new JSONItem(this.tokenHash),
                            new JSONItem(this.snowflakeId)
                        }))
                });

            // Any HTTP or parsing failure arrives as TelvivanException rather than a false result;
            // only a reply with a status other than 200 yields false.
            JSONItem responseJson = await this.SendApiRequest(requestJson);

            // meta.status is read as a double and compared with 200; any other value, such as 403,
            // returns false.
            return ((double)responseJson["meta"]["status"].Value).Equals(200);
        }

        /// <summary>
        /// Creates a new customer entry
        /// </summary>
        /// <returns><c>true</c> if the customer has been created, <c>false</c> otherwise.</returns>
        /// <param name="customerName">The customer name.</param>
        /// <param name="listId">List identifier.</param>
        public async Task<bool> CreateCustomer(string customerName, uint? listId)
        {
            // Sent only as "l" in the body.
            const string Url = "http://telvivan.com/apps/7/customers";

            // When listId is null, a parameterless JSONItem takes the id's place; otherwise the
            // number is sent as is.
            JSONItem requestJson = new JSONItem(
                new[]
                {
                    new KeyValuePair<string, JSONItem>("f", new JSONItem("dm_customer_Customer::createCustomer")),
                    new KeyValuePair<string, JSONItem>("l", new JSONItem(Url)),
                    new KeyValuePair<string, JSONItem>(
                        "p",
                        new JSONItem(new JSONItem[]
                        {
                            new JSONItem(new[]
                            {
                                new KeyValuePair<string, JSONItem>("listId", listId.HasValue ? new JSONItem(listId.Value) : new JSONItem()),
                                new KeyValuePair<string, JSONItem>("name", new JSONItem(customerName))
                            })
                        })),
                    new KeyValuePair<string, JSONItem>(
                        "t",
                        new JSONItem(new JSONItem[]
                        {
                            new JSONItem(this.token),
                            new JSONItem(this.tokenHash),
                            new JSONItem(this.snowflakeId)
                        }))
                });

            JSONItem responseJson = await this.SendApiRequest(requestJson);

            // Same success rule as the other calls: true only when meta.status equals 200.
            bool success = ((double)responseJson["meta"]["status"].Value).Equals(200);

            if (success)
            {
                // Reloads Customers so the new entry appears with its server-assigned id. On
                // failure the dictionary is left untouched. If the reload throws, the exception
                // propagates even though the customer was already created.
                await this.GetCustomers();
            }

            return success;
        }

        /// <summary>
        /// Deletes the customer entry.
        /// </summary>
        /// <returns><c>true</c> if customer entry has been successfully deleted, <c>false</c> otherwise.</returns>
        /// <param name="customerId">The identifier of the customer being deleted.</param>
        public async Task<bool> DeleteCustomer(uint customerId)
        {
            const string TableName = "customers";

            // Deletion does not reload Customers, so the removed id stays in that dictionary until
            // Refresh or a later successful create.
            return await this.DeleteTelvivanObject(customerId, TableName);
        }

        /// <summary>
        /// Creates a new project entry.
        /// </summary>
        /// <returns><c>true</c> if project entry has been created, <c>false</c> otherwise.</returns>
        /// <param name="customerId">The customer identifier.</param>
        /// <param name="listId">The list identifier.</param>
        /// <param name="projectName">The project name.</param>
        public async Task<bool> CreateProject(uint customerId, uint? listId, string projectName)
        {
            // Sent only as "l" in the body.
            const string Url = "http://telvivan.com/apps/4/projects";

            // customerId is always sent, so every project is created under a customer; listId
            // follows the same null rule as CreateCustomer.
            JSONItem requestJson = new JSONItem(
                new[]
                {
                    new KeyValuePair<string, JSONItem>("f", new JSONItem("dm_project_Project::createProject")),
                    new KeyValuePair<string, JSONItem>("l", new JSONItem(Url)),
                    new KeyValuePair<string, JSONItem>(
                        "p",
                        new JSONItem(new JSONItem[]
                        {
                            new JSONItem(new[]
                            {
                                new KeyValuePair<string, JSONItem>("customerId", new JSONItem(customerId)),
                                new KeyValuePair<string, JSONItem>("listId", listId.HasValue ? new JSONItem(listId.Value) : new JSONItem()),
                                new KeyValuePair<string, JSONItem>("name", new JSONItem(projectName))
                            })
                        })),
                    new KeyValuePair<string, JSONItem>(
                        "t",
                        new JSONItem(new JSONItem[]
                        {
                            new JSONItem(this.token),
                            new JSONItem(this.tokenHash),
                            new JSONItem(this.snowflakeId)
                        }))
                });

            JSONItem responseJson = await this.SendApiRequest(requestJson);

            bool success = ((double)responseJson["meta"]["status"].Value).Equals(200);

            if (success)
            {
                // Reloads Projects only after a 200 status; an exception from the reload escapes
                // even though the project exists.
                await this.GetProjects();
            }

            return success;
        }

        /// <summary>
        /// Deletes the project entry.
        /// </summary>
        /// <returns><c>true</c> project entry has been successfully deleted, <c>false</c> otherwise.</returns>
        /// <param name="projectId">The project identifier.</param>
        public async Task<bool> DeleteProject(uint projectId)
        {
            const string TableName = "projects";

            // Projects is not reloaded here; call Refresh to drop the deleted id.
            return await this.DeleteTelvivanObject(projectId, TableName);
        }

        /// <summary>
        /// Creates a new service entry.
        /// </summary>
        /// <returns><c>true</c> if service entry has been created, <c>false</c> otherwise.</returns>
        /// <param name="listId">The list identifier.</param>
        /// <param name="serviceName">The service entry.</param>
        public async Task<bool> CreateService(uint? listId, string serviceName)
        {
            // Sent only as "l" in the body.
            const string Url = "http://telvivan.com/apps/6/services";

            JSONItem requestJson = new JSONItem(
                new[]
                {
                    new KeyValuePair<string, JSONItem>("f", new JSONItem("dm_service_Service::createService")),
                    new KeyValuePair<string, JSONItem>("l", new JSONItem(Url)),
                    new KeyValuePair<string, JSONItem>(
                        "p",
                        new JSONItem(new JSONItem[]
                        {
                            new JSONItem(new[]
                            {
                                new KeyValuePair<string, JSONItem>("listId", listId.HasValue ? new JSONItem(listId.Value) : new JSONItem()),
                                new KeyValuePair<string, JSONItem>("name", new JSONItem(serviceName))
                            })
                        })),
                    new KeyValuePair<string, JSONItem>(
                        "t",
                        new JSONItem(new JSONItem[]
                        {
                            new JSONItem(this.token),
                            new JSONItem(this.tokenHash),
                            new JSONItem(this.snowflakeId)
                        }))
                });

            JSONItem responseJson = await this.SendApiRequest(requestJson);

            bool success = ((double)responseJson["meta"]["status"].Value).Equals(200);

            if (success)
            {
                // Reloads Services after a 200 status; failures leave the dictionary as it was.
                await this.GetServices();
            }

            return success;
        }

        /// <summary>
        /// Deletes the service entry.
        /// </summary>
        /// <returns><c>true</c> service entry has been successfully deleted, <c>false</c> otherwise.</returns>
        /// <param name="serviceId">The service identifier.</param>
        public async Task<bool> DeleteService(uint serviceId)
        {
            const string TableName = "services";

            // Services is not reloaded after deletion.
            return await this.DeleteTelvivanObject(serviceId, TableName);
        }

        /// <summary>
        ///     Attempts to log the user on to Telvivan.
        /// </summary>
        /// <returns><c>true</c> if the authentication has been successful; <c>false</c> otherwise.</returns>
        /// <param name="userName">The Telvivan user name.</param>
        /// <param name="password">The password.</param>
        /// <exception cref="TelvivanException">An error occured while attempting to perform the requested operation. See the <see cref="System.Exception.InnerException"/> for more information.</exception>
        public async Task<bool> LogOn(string userName, string password)
        {
            // Fetched first so the server can set its cookies before the credentials are posted.
            const string LoginUrl = "http://telvivan.com/login";
            // The form is posted here, and the reply page carries the session values scraped
            // below.
            const string SendUrl = "http://telvivan.com/sendform/snowflake/login";

            // Once logged in, later calls return true without contacting the server, even with
            // other credentials; IsLoggedIn is never reset in this class.
            if (this.IsLoggedIn)
            {
                return true;
            }

            // Posted as application/x-www-form-urlencoded by FormUrlEncodedContent.
            Dictionary<string, string> formVariables = new Dictionary<string, string>
                {
                    { "username", userName },
                    { "password", password }
                };

            // Everything below, including the three lookup loads, is wrapped. A lookup failure
            // that is already a TelvivanException therefore arrives nested inside a second one.
            try
            {
                using (var httpHandler = new HttpClientHandler { CookieContainer = this.cookies })
                using (var httpClient = new HttpClient(httpHandler))
                {
                    var response = await httpClient.GetAsync(LoginUrl);
                    response.EnsureSuccessStatusCode();

                    var loginResponse = await httpClient.PostAsync(SendUrl, new FormUrlEncodedContent(formVariables));
                    // A failing status throws here; a 200 status alone does not mean the
                    // credentials were accepted.
                    loginResponse.EnsureSuccessStatusCode();

                    // Collects the cookies now held for the host, including any the login post
                    // just set.
                    var cookies = this.cookies.GetCookies(new Uri("http://telvivan.com", UriKind.Absolute));

                    // The presence of the "sf_reg_u" cookie is the only test for a successful
                    // logon.
                    if (cookies["sf_reg_u"] != null)
                    {
                        // Each pattern captures the hex characters inside quotes from a script
                        // assignment such as Snowflake.sId = '...'.
                        Regex snowflakeIdRegex = new Regex(@"Snowflake\.sId\s*=\s*'(?<id>[a-fA-F0-9]+)'");
                        Regex snowflakeTokenRegex = new Regex(@"Snowflake\.token\s*=\s*'(?<token>[a-fA-F0-9]+)'");
                        Regex snowflakeTokenHashRegex = new Regex(@"Snowflake\.tokenHash\s*=\s*'(?<hash>[a-fA-F0-9]+)'");

                        string responseContent = await loginResponse.Content.ReadAsStringAsync();

                        // If a pattern finds nothing, Groups[...].Value of the failed match is an
                        // empty string, and that is what gets stored.
                        this.snowflakeId = snowflakeIdRegex.Match(responseContent).Groups["id"].Value;
                        this.token = snowflakeTokenRegex.Match(responseContent).Groups["token"].Value;
                        this.tokenHash = snowflakeTokenHashRegex.Match(responseContent).Groups["hash"].Value;

                        // Set before loading the lookups because GetTelviVanObjects throws
                        // InvalidOperationException while this is false. If a lookup then fails,
                        // the flag stays true while the exception propagates.
                        this.IsLoggedIn = true;

                        // The three lists load one after another, each with its own page request.
                        await this.GetServices();
                        await this.GetProjects();
                        await this.GetCustomers();

                        return true;
                    }
                    // No session cookie means a wrong login: the token fields and IsLoggedIn stay
                    // unchanged, though any cookies set during the attempt remain in the
                    // container.
                    return false;
                }
            }
            catch (Exception exc)
            {
                // Wraps any failure, including HttpRequestException from EnsureSuccessStatusCode.
                throw new TelvivanException("Exception occured while attempting to log on. See the inner exception for details.", exc);
            }
        }

        /// <summary>
        /// Refreshes all the available lists.
        /// </summary>
        public async Task Refresh()
        {
            // Checked outside any try block, so callers get a bare InvalidOperationException.
            if (!this.IsLoggedIn)
            {
                throw new InvalidOperationException("You must be logged in to perform this operation.");
            }

            // Lists reload in order; if a later one fails, the earlier ones have already been
            // replaced.
            await this.GetServices();
            await this.GetProjects();
            await this.GetCustomers();
        }

        /// <summary>
        /// Turns one row match from GetTimeEntries into a TimeEntry; any format error throws and
        /// aborts the whole report.
        /// </summary>
        private static TimeEntry ParseTimeEntry(Match entryMatch)
        {
            // Expects the time cell to contain "HH:MM - HH:MM" with two-digit fields and optional
            // spaces around the dash; only the first occurrence is used.
            Regex timeSpanRegex = new Regex(@"(?<startHour>[0-9]{2}):(?<startMinute>[0-9]{2})\s*-\s*(?<endHour>[0-9]{2}):(?<endMinute>[0-9]{2})");

            // "d.M.yyyy" accepts one- or two-digit day and month with a four-digit year; anything
            // else throws FormatException. The result is midnight of that day.
            var day = DateTime.ParseExact(entryMatch.Groups["date"].Value, "d.M.yyyy", CultureInfo.InvariantCulture);

            // Cell texts are taken raw, with no HTML decoding, so entities or markup inside a cell
            // pass through to TimeEntry.
            var customer = entryMatch.Groups["customer"].Value;
            var project = entryMatch.Groups["project"].Value;
            var service = entryMatch.Groups["service"].Value;
            var user = entryMatch.Groups["user"].Value;
            var note = entryMatch.Groups["note"].Value;
            var time = entryMatch.Groups["time"].Value;

            // If the time cell does not match, every group is empty and the int.Parse calls below
            // throw FormatException.
            Match timeSpanMatch = timeSpanRegex.Match(time);

            int startHour = int.Parse(timeSpanMatch.Groups["startHour"].Value);
            int startMinute = int.Parse(timeSpanMatch.Groups["startMinute"].Value);
            int endHour = int.Parse(timeSpanMatch.Groups["endHour"].Value);
            int endMinute = int.Parse(timeSpanMatch.Groups["endMinute"].Value);

            // Times are built by adding the parsed hours and minutes to midnight of the row's day.
            DateTime startTime = day.AddHours(startHour).AddMinutes(startMinute);
            DateTime endTime = day.AddHours(endHour).AddMinutes(endMinute);

            // An end earlier than the start means the span crossed midnight. For "22:30 - 01:15",
            // the end of 01:15 is before the start of 22:30, so it moves to 01:15 on the next day,
            // giving 2 h 45 min. Equal times stay zero-length.
            if (endTime < startTime)
            {
                endTime = endTime.AddDays(1);
            }

            // The day, both computed times and the raw cell texts go to TimeEntry; the eighth
            // captured cell is not read here.
            return new TimeEntry(day, customer, project, service, user, note, startTime, endTime);
        }

        /// <summary>
        /// Each loader passes its list page, the app number and the singular name that appear in
        /// that page's row links; the field is replaced only after the fetch succeeds.
        /// </summary>
        private async Task GetServices()
        {
            this.services = await this.GetTelviVanObjects(new Uri("http://telvivan.com/apps/6/services", UriKind.Absolute), 6, "service");
        }

        private async Task GetProjects()
        {
            this.projects = await this.GetTelviVanObjects(new Uri("http://telvivan.com/apps/4/projects", UriKind.Absolute), 4, "project");
        }

        private async Task GetCustomers()
        {
            this.customers = await this.GetTelviVanObjects(new Uri("http://telvivan.com/apps/7/customers", UriKind.Absolute), 7, "customer");
        }

        /// <summary>
        /// Scrapes one list page into an id-to-title map; shared by the three loaders.
        /// </summary>
        private async Task<ReadOnlyDictionary<uint, string>> GetTelviVanObjects(Uri address, ushort appId, string appName)
        {
            // Checked before the try block, so this exception is not wrapped.
            if (!this.IsLoggedIn)
            {
                throw new InvalidOperationException("You must be logged in to perform this operation.");
            }

            try
            {
                using (var httpHandler = new HttpClientHandler { CookieContainer = this.cookies })
                using (var httpClient = new HttpClient(httpHandler))
                {
                    // Uses the shared cookies, so the page is requested as the logged-on user.
                    var response = await httpClient.GetAsync(address);
                    response.EnsureSuccessStatusCode();

                    string responseContent = await response.Content.ReadAsStringAsync();

                    // Captures anchors whose href is "/apps/{appId}/{appName}/{digits}" and which
                    // carry a title attribute. With appId 4 and "project", a link to
                    // "/apps/4/project/12" titled "Website" yields key 12 and value "Website".
                    Regex objectRegex = new Regex(string.Format(@"<a\s+.*href=""/apps/{0}/{1}/(?<id>[0-9]+)""\s+.*title=""(?<title>.*)""\s+.*>", appId, appName));

                    // Zero matches give an empty dictionary. A repeated id makes ToDictionary
                    // throw ArgumentException, and an id above uint.MaxValue makes uint.Parse
                    // throw OverflowException. Both are wrapped below, and the caller's field
                    // keeps its old dictionary.
                    return new ReadOnlyDictionary<uint, string>(
                        objectRegex.Matches(responseContent)
                                .Cast<Match>()
                                .ToDictionary(m => uint.Parse(m.Groups["id"].Value), m => m.Groups["title"].Value));
                }
            }
            catch (Exception exc)
            {
                throw new TelvivanException("Exception occured while attempting to get projects. See the inner exception for details.", exc);
            }
        }

        /// <summary>
        /// Single entry point for every JSON call: it posts the body, parses the reply and records
        /// the new token.
        /// </summary>
        private async Task<JSONItem> SendApiRequest(JSONItem requestJson)
        {
            // Thrown before the try block, so callers see InvalidOperationException rather than
            // TelvivanException.
            if (!this.IsLoggedIn)
            {
                throw new InvalidOperationException("You must be logged in to perform this operation.");
            }

            try
            {
                using (var httpHandler = new HttpClientHandler { CookieContainer = this.cookies })
                using (var httpClient = new HttpClient(httpHandler))
                {

                    // Stops HttpClient from sending "Expect: 100-continue", so the body goes out
                    // with the headers instead of waiting for an interim reply.
                    httpClient.DefaultRequestHeaders.ExpectContinue = false;

                    // StringContent defaults to UTF-8 text/plain; the serialised JSON is the
                    // entire body.
                    var content = new StringContent(requestJson.ToString());
                    var response = await httpClient.PostAsync("http://telvivan.com/ajaxquery/RPC", content);
                    response.EnsureSuccessStatusCode();

                    var responseStream = await response.Content.ReadAsStreamAsync();

                    // The reply is read as UTF-8 JSON from the stream.
                    var result = JSONParser.ParseJSONStream(responseStream, JSONParser.StreamEncoding.UTF8);

                    // Each caller reads this.token while building its request, so a request built
                    // before an earlier one returns still carries the previous token.
                    this.token = (string)result["meta"]["token"].Value;

                    return result;
                }
            }
            catch (Exception e)
            {
                // Any network, status, parse or token-read failure is wrapped here.
                throw new TelvivanException("Exception occured while attempting to upload time segment data. See the inner exception for details.", e);
            }
        }

        private async Task<bool> DeleteTelvivanObject(uint objectId, string tableName)
        {
            const string Url = "http://telvivan.com/apps/6/services";

            // The "id" value names the list (customers, projects or services) and rowId the record
            // to remove; listId is always the parameterless JSONItem.
            JSONItem requestJson = new JSONItem(
                new[]
                {
                    new KeyValuePair<string, JSONItem>("f", new JSONItem("addons_html_ListManager::deleteRow")),
                    new KeyValuePair<string, JSONItem>("l", new JSONItem(Url)),
                    new KeyValuePair<string, JSONItem>(
                        "p",
                        new JSONItem(new JSONItem[]
                        {
                            new JSONItem(new[]
                            {
                                new KeyValuePair<string, JSONItem>("id", new JSONItem(tableName)),
                                new KeyValuePair<string, JSONItem>("listId", new JSONItem()),
                                new KeyValuePair<string, JSONItem>("rowId", new JSONItem(objectId))
                            })
                        })),
                    new KeyValuePair<string, JSONItem>(
                        "t",
                        new JSONItem(new JSONItem[]
                        {
                            new JSONItem(this.token),
                            new JSONItem(this.tokenHash),
                            new JSONItem(this.snowflakeId)
                        }))
                });

            JSONItem responseJson = await this.SendApiRequest(requestJson);

            // True only when meta.status equals 200; the caller's lookup dictionary is not
            // reloaded.
            return ((double)responseJson["meta"]["status"].Value).Equals(200);
        }
    }
}
