/*
 * Checks that BreakdownsViewModel.Initialize keeps the label it is given and sums entry durations
 * into hours per customer, per project and per service. Each result is a pair of rounded hours and
 * name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ObviDor;
using Renbezo.TelviVanTimeTracker.ViewModels;
using Xunit;

namespace TelviVanTimeTracker.Tests
{
    public class BreakdownsViewModelTests
    {
        /// <summary>
        /// Every entry starts at 9:00 on the same day and lasts the given minutes, so only the
        /// names and durations differ between entries.
        /// </summary>
        private static TimeEntry Entry(string customer, string project, string service, int minutes)
        {
            var start = new DateTime(2026, 12, 1, 9, 0, 0);
            return new TimeEntry(start.Date, customer, project, service, "user", string.Empty, start, start.AddMinutes(minutes));
        }

        [Fact]
        public void Initialize_SumsRoundedHoursPerCustomerProjectAndService()
        {
            var entries = new List<TimeEntry>
            {
                Entry("Acme", "Site", "Design", 60),
                Entry("Acme", "Shop", "Coding", 20),
                Entry("Bolt", "Shop", "Coding", 90),
            };
            var viewModel = new BreakdownsViewModel();

            viewModel.Initialize(entries, "December");

            Assert.Equal("December", viewModel.TimeSpan);
            // Acme has 60 + 20 = 80 minutes, which is 1.333 hours, expected as 1.33. Bolt has 90
            // minutes, which is 1.5. On the next lines Shop and Coding each gather 20 + 90 = 110
            // minutes, which is 1.8333 hours, expected as 1.83. So each sum must be rounded to two
            // decimals for these exact comparisons to pass.
            Assert.Equal(new[] { Pair(1.33, "Acme"), Pair(1.5, "Bolt") }, viewModel.BreakdownByCustomer.ToArray());
            Assert.Equal(new[] { Pair(1, "Site"), Pair(1.83, "Shop") }, viewModel.BreakdownByProject.ToArray());
            Assert.Equal(new[] { Pair(1, "Design"), Pair(1.83, "Coding") }, viewModel.BreakdownByService.ToArray());
        }

        private static KeyValuePair<double, string> Pair(double hours, string name)
        {
            return new KeyValuePair<double, string>(hours, name);
        }
    }
}
