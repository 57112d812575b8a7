/*
 * Integration tests of ObviDor's TelvivanApi against the server that TelvivanServerFixture
 * provides, along with the account's user name and password. IClassFixture shares one fixture
 * instance across all tests in the class, so each test uses its own names and finds ids with
 * Single, which throws if a name shows up twice. Each test logs on new clients. One client's
 * cached customers, projects and services stay out of date after another client's changes until
 * Refresh reloads them.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using ObviDor;
using Xunit;

namespace TelviVanTimeTracker.Tests
{
    public class TelvivanApiTests : IClassFixture<TelvivanServerFixture>
    {
        /// <summary>
        /// The log-on is asserted, not returned, so a refused log-on fails the calling test right
        /// here.
        /// </summary>
        private static async Task<TelvivanApi> LoggedOnApi()
        {
            var api = new TelvivanApi();
            Assert.True(await api.LogOn(TelvivanServerFixture.User, TelvivanServerFixture.Password));
            return api;
        }

        [Fact]
        public async Task LogOn_LoadsTheListsAndRefusesAWrongPassword()
        {
            // The other client creates the service before api logs on, so api can only list it if
            // LogOn itself loads the lists.
            var other = await LoggedOnApi();
            Assert.True(await other.CreateService(null, "Log-on service"));

            var api = await LoggedOnApi();

            Assert.True(api.IsLoggedIn);
            Assert.Contains("Log-on service", api.Services.Values);
            var refused = new TelvivanApi();
            Assert.False(await refused.LogOn(TelvivanServerFixture.User, "wrong"));
            Assert.False(refused.IsLoggedIn);
        }

        [Fact]
        public async Task Refresh_ShowsWhatAnotherClientCreated()
        {
            var api = await LoggedOnApi();
            var other = await LoggedOnApi();
            Assert.True(await other.CreateCustomer("Refreshed customer", null));
            // api loaded its lists at log-on, before this create, so the customer is missing until
            // Refresh.
            Assert.DoesNotContain("Refreshed customer", api.Customers.Values);

            await api.Refresh();

            Assert.Contains("Refreshed customer", api.Customers.Values);
        }

        [Fact]
        public async Task CreateAndDelete_CustomerProjectAndService_ShowInAndLeaveTheirLists()
        {
            var api = await LoggedOnApi();

            Assert.True(await api.CreateCustomer("Acme", null));
            // The create call returns only a bool, yet the new id is looked up at once without
            // Refresh, so a create must update the creating client's own lists.
            var customerId = api.Customers.Single(c => c.Value == "Acme").Key;
            Assert.True(await api.CreateProject(customerId, null, "Website"));
            var projectId = api.Projects.Single(p => p.Value == "Website").Key;
            Assert.True(await api.CreateService(null, "Design"));
            var serviceId = api.Services.Single(s => s.Value == "Design").Key;

            // The project goes before its customer. The Refresh below makes the missing keys
            // reflect the server, not just the client's lists.
            Assert.True(await api.DeleteProject(projectId));
            Assert.True(await api.DeleteCustomer(customerId));
            Assert.True(await api.DeleteService(serviceId));
            await api.Refresh();

            Assert.DoesNotContain(projectId, api.Projects.Keys);
            Assert.DoesNotContain(customerId, api.Customers.Keys);
            Assert.DoesNotContain(serviceId, api.Services.Keys);
            // A project under a customer that is gone, and a row that is gone, are refused.
            Assert.False(await api.CreateProject(customerId, null, "Orphan"));
            Assert.False(await api.DeleteService(serviceId));
        }

        [Fact]
        public async Task UploadTimeSegment_IsReadBackByGetTimeEntriesAndItsFilters()
        {
            var api = await LoggedOnApi();
            Assert.True(await api.CreateCustomer("Bolt", null));
            var customerId = api.Customers.Single(c => c.Value == "Bolt").Key;
            Assert.True(await api.CreateProject(customerId, null, "Shop"));
            Assert.True(await api.CreateProject(customerId, null, "Other shop"));
            Assert.True(await api.CreateService(null, "Coding"));
            var projectId = api.Projects.Single(p => p.Value == "Shop").Key;
            var otherProjectId = api.Projects.Single(p => p.Value == "Other shop").Key;
            var serviceId = api.Services.Single(s => s.Value == "Coding").Key;
            // This changes CurrentCulture on the thread running the test and does not restore it
            // afterward.
            CultureInfo.CurrentCulture = new CultureInfo("en-US");
            var start = new DateTime(2026, 3, 2, 9, 15, 0);
            var day = start.Date;

            // 100 minutes from 9:15 ends at 10:55. The quotes in the note test escaping both on
            // upload and on read-back.
            Assert.True(await api.UploadTimeSegment(start, start.AddMinutes(100), "Checkout \"page\"", projectId, serviceId));

            // A range whose from and to are the entry's own day returns it, so both bounds are
            // inclusive.
            var entry = Assert.Single(await api.GetTimeEntries(day, day, null, null, null));
            Assert.Equal(day, entry.Date);
            Assert.Equal("Bolt", entry.Customer);
            Assert.Equal("Shop", entry.Project);
            Assert.Equal("Coding", entry.Service);
            Assert.Equal(TelvivanServerFixture.User, entry.User);
            Assert.Equal("Checkout \"page\"", entry.Annotation);
            Assert.Equal(start, entry.StartTime);
            Assert.Equal(start.AddMinutes(100), entry.EndTime);
            Assert.Equal(TimeSpan.FromMinutes(100), entry.Duration);
            // Filtering by the entry's own customer, project and service still finds it, while
            // another project of the same customer finds nothing.
            Assert.Single(await api.GetTimeEntries(day, day, customerId, projectId, serviceId));
            Assert.Empty(await api.GetTimeEntries(day, day, null, otherProjectId, null));
        }

        [Fact]
        public async Task CallsBeforeLogOn_ThrowInvalidOperationException()
        {
            var api = new TelvivanApi();

            // Without LogOn, both a refresh and an upload must throw InvalidOperationException
            // rather than return a result.
            await Assert.ThrowsAsync<InvalidOperationException>(() => api.Refresh());
            await Assert.ThrowsAsync<InvalidOperationException>(() => api.UploadTimeSegment(DateTime.Now, DateTime.Now, "note", null, null));
        }
    }
}
