/*
 * A command-line client for ObviDor's TelvivanApi. It checks its four arguments and logs on, then
 * prints the id and name of every service, project and customer the api holds after log-on. It
 * then prints the time entries between the two dates with no customer, project or service filter.
 * Main is synchronous, so every async call is awaited by blocking on Result. It returns 2 for bad
 * usage, 1 when log-on is refused and 0 otherwise.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using ObviDor;

namespace ObviDorExample
{
    /// <summary>
    /// ObviDorExample USER PASSWORD FROM TO: logs on to Telvivan, prints the services, projects and
    /// customers, then the time entries from FROM to TO (yyyy-MM-dd).
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            DateTime from, to;
            // Both dates must match yyyy-MM-dd exactly in the invariant culture, so a month
            // written with one digit is rejected. This check runs before any network call.
            if (args.Length != 4
                || !DateTime.TryParseExact(args[2], "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out from)
                || !DateTime.TryParseExact(args[3], "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out to))
            {
                Console.Error.WriteLine("Usage: ObviDorExample USER PASSWORD FROM TO (dates as yyyy-MM-dd)");
                return 2;
            }

            var api = new TelvivanApi();
            // Result blocks until LogOn finishes. An exception thrown inside LogOn comes out
            // wrapped in an AggregateException, not as a refused log-on.
            if (!api.LogOn(args[0], args[1]).Result)
            {
                Console.WriteLine("Log on refused for {0}", args[0]);
                return 1;
            }

            Console.WriteLine("Logged on as {0}", args[0]);
            Print("Services", api.Services);
            Print("Projects", api.Projects);
            Print("Customers", api.Customers);

            Console.WriteLine("Time entries from {0:yyyy-MM-dd} to {1:yyyy-MM-dd}:", from, to);
            // The three nulls leave customer, project and service unfiltered.
            foreach (var entry in api.GetTimeEntries(from, to, null, null, null).Result)
            {
                // Duration is a TimeSpan, so its format escapes the colon as hh\:mm, while
                // StartTime and EndTime use the DateTime pattern HH:mm with a plain colon.
                Console.WriteLine(
                    "  {0:yyyy-MM-dd} {1:HH:mm}-{2:HH:mm} ({3:hh\\:mm}) {4} / {5} / {6}: {7}",
                    entry.Date, entry.StartTime, entry.EndTime, entry.Duration, entry.Customer, entry.Project, entry.Service, entry.Annotation);
            }

            return 0;
        }

        private static void Print(string title, IReadOnlyDictionary<uint, string> objects)
        {
            Console.WriteLine("{0}:", title);
            foreach (var pair in objects)
            {
                Console.WriteLine("  {0}: {1}", pair.Key, pair.Value);
            }
        }
    }
}
