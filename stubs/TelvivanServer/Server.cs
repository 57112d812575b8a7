// Stand-in for the Telvivan web service (telvivan.com), which can't be reached here. It is written
// from what ObviDor.TelvivanApi sends and reads. The client reaches it as its HTTP proxy
// (http_proxy=http://localhost:PORT), so the requests keep their telvivan.com addresses. It serves
// one account, whose customers, projects, services and time entries are kept in memory.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TelvivanServer
{
    /// <summary>
    /// Serves the login form, the object lists and the RPC calls of one account on one thread.
    /// </summary>
    public sealed class Server : IDisposable
    {
        private const string SessionCookie = "sf_reg_u";

        private static readonly RandomNumberGenerator Random = RandomNumberGenerator.Create();

        private readonly HttpListener listener = new HttpListener();
        private readonly string user;
        private readonly string password;
        private readonly Dictionary<string, Session> sessions = new Dictionary<string, Session>();
        private readonly Dictionary<uint, string> customers = new Dictionary<uint, string>();
        private readonly Dictionary<uint, Project> projects = new Dictionary<uint, Project>();
        private readonly Dictionary<uint, string> services = new Dictionary<uint, string>();
        private readonly List<Entry> entries = new List<Entry>();
        private uint lastId;

        public Server(int port, string user, string password)
        {
            this.user = user;
            this.password = password;
            this.listener.Prefixes.Add(string.Format(CultureInfo.InvariantCulture, "http://*:{0}/", port));
        }

        public void Start()
        {
            this.listener.Start();
            new Thread(this.Serve) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            this.listener.Close();
        }

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = this.listener.GetContext();
                }
                catch (Exception)
                {
                    // The listener was closed.
                    return;
                }

                var response = context.Response;
                string body;
                try
                {
                    body = this.Handle(context.Request, response);
                }
                catch (Exception exception)
                {
                    response.StatusCode = 500;
                    body = exception.Message;
                }

                var bytes = new UTF8Encoding(false).GetBytes(body);
                response.ContentLength64 = bytes.Length;
                response.OutputStream.Write(bytes, 0, bytes.Length);
                response.Close();
            }
        }

        private string Handle(HttpListenerRequest request, HttpListenerResponse response)
        {
            switch (request.Url.AbsolutePath)
            {
                case "/login":
                    return Page("<form method=\"post\" action=\"/sendform/snowflake/login\"><input name=\"username\" /><input name=\"password\" type=\"password\" /></form>");
                case "/sendform/snowflake/login":
                    return this.LogIn(request, response);
                case "/apps/6/services":
                    return ObjectList(6, "service", this.services);
                case "/apps/4/projects":
                    return ObjectList(4, "project", this.projects.ToDictionary(p => p.Key, p => p.Value.Name));
                case "/apps/7/customers":
                    return ObjectList(7, "customer", this.customers);
                case "/apps/5/times/reports/timeentries":
                    return Page("<div id=\"timesheets\"></div>");
                case "/ajaxquery/RPC":
                    return this.Call(request, response);
                default:
                    response.StatusCode = 404;
                    return Page("Not found");
            }
        }

        private string LogIn(HttpListenerRequest request, HttpListenerResponse response)
        {
            var form = HttpUtility.ParseQueryString(ReadBody(request));
            if (form["username"] != this.user || form["password"] != this.password)
            {
                return Page("Wrong user name or password");
            }

            var session = new Session { Id = NewHex(), Token = NewHex(), TokenHash = NewHex() };
            var key = NewHex();
            this.sessions[key] = session;
            response.SetCookie(new Cookie(SessionCookie, key, "/"));
            return Page(string.Format(
                "<script>Snowflake.sId = '{0}'; Snowflake.token = '{1}'; Snowflake.tokenHash = '{2}';</script>",
                session.Id,
                session.Token,
                session.TokenHash));
        }

        /// <summary>
        /// Runs one RPC call of a logged-on session whose t holds its current token, token hash and
        /// id; every answer carries the session's next token.
        /// </summary>
        private string Call(HttpListenerRequest request, HttpListenerResponse response)
        {
            var call = JObject.Parse(ReadBody(request));
            var cookie = request.Cookies[SessionCookie];
            var t = call["t"] as JArray;
            Session session;
            if (cookie == null || !this.sessions.TryGetValue(cookie.Value, out session) || t == null || t.Count != 3
                || (string)t[0] != session.Token || (string)t[1] != session.TokenHash || (string)t[2] != session.Id)
            {
                response.StatusCode = 403;
                return "Forbidden";
            }

            var p = (JArray)call["p"];
            JToken result;
            switch ((string)call["f"])
            {
                case "dm_time_Time::addTime":
                    result = this.AddTime(p[0]);
                    break;
                case "html_FilterBox::setFilter":
                    result = this.Filter(p[1]);
                    break;
                case "dm_customer_Customer::createCustomer":
                    result = this.Add(this.customers, (string)p[0]["name"]);
                    break;
                case "dm_project_Project::createProject":
                    result = this.CreateProject(p[0]);
                    break;
                case "dm_service_Service::createService":
                    result = this.Add(this.services, (string)p[0]["name"]);
                    break;
                case "addons_html_ListManager::deleteRow":
                    result = this.DeleteRow(p[0]);
                    break;
                default:
                    return Answer(session, null, 404);
            }

            return Answer(session, result, result == null ? 400 : 200);
        }

        private JToken AddTime(JToken time)
        {
            var span = ((string)time["humanTime"] ?? string.Empty).Split(new[] { " to " }, StringSplitOptions.None);
            DateTime date;
            TimeSpan start, end;
            Project project;
            string service;
            if (!DateTime.TryParseExact((string)time["date"], "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out date)
                || span.Length != 2
                || !TimeSpan.TryParseExact(span[0], @"hh\:mm", CultureInfo.InvariantCulture, out start)
                || !TimeSpan.TryParseExact(span[1], @"hh\:mm", CultureInfo.InvariantCulture, out end)
                || !TryFind(this.projects, (string)time["projectId"], out project)
                || !TryFind(this.services, (string)time["serviceId"], out service))
            {
                return null;
            }

            var entry = new Entry
            {
                Date = date,
                Start = start,
                End = end,
                Note = (string)time["note"] ?? string.Empty,
                CustomerId = project?.CustomerId,
                ProjectId = ParseId((string)time["projectId"]),
                ServiceId = ParseId((string)time["serviceId"]),
                Customer = project != null && this.customers.ContainsKey(project.CustomerId) ? this.customers[project.CustomerId] : string.Empty,
                Project = project?.Name ?? string.Empty,
                Service = service ?? string.Empty
            };
            this.entries.Add(entry);
            return new JObject(new JProperty("id", this.entries.Count));
        }

        /// <summary>
        /// The entries from date.from to date.to (dd.MM.yyyy) of the listed customers, projects and
        /// services (an empty list does not filter) as the rows of the time sheet, in date order.
        /// </summary>
        private JToken Filter(JToken filter)
        {
            DateTime from, to;
            if (!DateTime.TryParseExact((string)filter["date"]["from"], "dd.MM.yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out from)
                || !DateTime.TryParseExact((string)filter["date"]["to"], "dd.MM.yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out to))
            {
                return null;
            }

            var customerIds = filter["customer"].Select(id => (uint)id).ToList();
            var projectIds = filter["project"].Select(id => (uint)id).ToList();
            var serviceIds = filter["service"].Select(id => (uint)id).ToList();
            var rows = this.entries
                .Where(e => e.Date >= from && e.Date <= to && InFilter(customerIds, e.CustomerId) && InFilter(projectIds, e.ProjectId) && InFilter(serviceIds, e.ServiceId))
                .OrderBy(e => e.Date)
                .ThenBy(e => e.Start)
                .Select(e =>
                {
                    var duration = e.End >= e.Start ? e.End - e.Start : e.End - e.Start + TimeSpan.FromDays(1);
                    return string.Format(
                        CultureInfo.InvariantCulture,
                        "<tr class=\"content\"><td class=\"date\"><a href=\"#\">{0:dd.MM.yyyy}</a></td><td class=\"customer\"><a href=\"#\">{1}</a></td><td class=\"project\"><a href=\"#\">{2}</a></td><td class=\"service\"><a href=\"#\">{3}</a></td><td class=\"user\">{4}</td><td class=\"note\">{5}</td><td class=\"time\">{6:hh\\:mm} - {7:hh\\:mm}</td><td class=\"duration\">{8}:{9:00}</td></tr>",
                        e.Date, e.Customer, e.Project, e.Service, this.user, e.Note.Replace("\n", "<br />"), e.Start, e.End, (int)duration.TotalHours, duration.Minutes);
                });
            return new JObject(new JProperty("html", "<table>\n" + string.Join("\n", rows) + "\n</table>"));
        }

        private JToken Add<T>(Dictionary<uint, T> objects, T value)
        {
            objects[++this.lastId] = value;
            return new JObject(new JProperty("id", this.lastId));
        }

        private JToken CreateProject(JToken project)
        {
            var customerId = (uint)project["customerId"];
            if (!this.customers.ContainsKey(customerId))
            {
                return null;
            }

            return this.Add(this.projects, new Project { CustomerId = customerId, Name = (string)project["name"] });
        }

        private JToken DeleteRow(JToken row)
        {
            var rowId = (uint)row["rowId"];
            bool removed;
            switch ((string)row["id"])
            {
                case "customers":
                    removed = this.customers.Remove(rowId);
                    break;
                case "projects":
                    removed = this.projects.Remove(rowId);
                    break;
                case "services":
                    removed = this.services.Remove(rowId);
                    break;
                default:
                    removed = false;
                    break;
            }

            return removed ? new JObject(new JProperty("id", rowId)) : null;
        }

        private static string Answer(Session session, JToken result, int status)
        {
            session.Token = NewHex();
            return new JObject(
                new JProperty("result", result),
                new JProperty("meta", new JObject(new JProperty("status", status), new JProperty("token", session.Token))))
                .ToString(Formatting.None);
        }

        private static string ObjectList(int appId, string appName, Dictionary<uint, string> objects)
        {
            return Page(string.Join("\n", objects.Select(o => string.Format(
                CultureInfo.InvariantCulture,
                "<a href=\"/apps/{0}/{1}/{2}\" title=\"{3}\" >{3}</a>",
                appId,
                appName,
                o.Key,
                o.Value))));
        }

        /// <summary>
        /// An empty id finds nothing and is no error; any other id must be in objects.
        /// </summary>
        private static bool TryFind<T>(Dictionary<uint, T> objects, string id, out T value)
        {
            value = default(T);
            var parsed = ParseId(id);
            return string.IsNullOrEmpty(id) || (parsed.HasValue && objects.TryGetValue(parsed.Value, out value));
        }

        private static uint? ParseId(string id)
        {
            uint value;
            return uint.TryParse(id, NumberStyles.None, CultureInfo.InvariantCulture, out value) ? value : (uint?)null;
        }

        private static bool InFilter(List<uint> ids, uint? id)
        {
            return ids.Count == 0 || (id.HasValue && ids.Contains(id.Value));
        }

        private static string Page(string body)
        {
            return "<html><body>\n" + body + "\n</body></html>";
        }

        private static string ReadBody(HttpListenerRequest request)
        {
            using (var reader = new StreamReader(request.InputStream, request.ContentEncoding))
            {
                return reader.ReadToEnd();
            }
        }

        private static string NewHex()
        {
            var bytes = new byte[16];
            Random.GetBytes(bytes);
            return BitConverter.ToString(bytes).Replace("-", string.Empty).ToLowerInvariant();
        }

        private sealed class Session
        {
            public string Id { get; set; }

            public string Token { get; set; }

            public string TokenHash { get; set; }
        }

        private sealed class Project
        {
            public uint CustomerId { get; set; }

            public string Name { get; set; }
        }

        private sealed class Entry
        {
            public DateTime Date { get; set; }

            public TimeSpan Start { get; set; }

            public TimeSpan End { get; set; }

            public string Note { get; set; }

            public uint? CustomerId { get; set; }

            public uint? ProjectId { get; set; }

            public uint? ServiceId { get; set; }

            public string Customer { get; set; }

            public string Project { get; set; }

            public string Service { get; set; }
        }
    }
}
