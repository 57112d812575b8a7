/*
 * Holds one block of worked time: the user, the customer, project and service it was for, a note,
 * the date, and the start and end times. Values are set only by the constructor, and the setters
 * are private, so an entry does not change after it is built. The length of the block is worked
 * out from the start and end each time it is read.
 */
using System;

namespace ObviDor
{
    public class TimeEntry
    {
        /// <summary>
        /// Arguments bind by position, and user comes after service but before annotation.
        /// </summary>
        public TimeEntry(DateTime date, string customer, string project, string service, string user,
                         string annotation, DateTime startTime, DateTime endTime)
        {
            EndTime = endTime;
            StartTime = startTime;
            Annotation = annotation;
            Service = service;
            Project = project;
            Customer = customer;
            Date = date;
            User = user;
        }

        /// <summary>
        ///     The date of the time entry.
        /// </summary>
        public DateTime Date
        {
            get; private set;
        }

        /// <summary>
        ///     The customer.
        /// </summary>
        public string Customer
        {
            get;
            private set;
        }

        /// <summary>
        ///     The project.
        /// </summary>
        public string Project
        {
            get;
            private set;
        }

        /// <summary>
        ///     The invoiceable service.
        /// </summary>
        public string Service
        {
            get;
            private set;
        }

        public string Annotation
        {
            get;
            private set;
        }

        public DateTime StartTime
        {
            get;
            private set;
        }

        public DateTime EndTime
        {
            get;
            private set;
        }

        /// <summary>
        /// Not stored, so it is computed on each read: a start of 09:00 and an end of 10:30 give
        /// 1:30. An end earlier than the start gives a negative span.
        /// </summary>
        public TimeSpan Duration => EndTime - StartTime;

        public string User
        {
            get;
            private set;
        }
    }
}
