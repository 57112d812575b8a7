/*
 * Backs a time-record browser where the user picks a date range and optional customer, project and
 * service filters, then searches, opens a breakdown window or exports to CSV. Initialize must run
 * first. It stores the API instance and fills the three filter lists, each with an extra key 0
 * that maps to an empty name. Search stores the results and a total time. Breakdowns fetches
 * entries again with the same filters for a new modal window. Export writes the last search
 * results. The filter setters turn 0 into null, so picking the empty entry means no filter.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Input;
using ObviDor;
using Microsoft.Win32;
using System.IO;
using System.Globalization;
using Renbezo.TelviVanTimeTracker.Windows;

namespace Renbezo.TelviVanTimeTracker.ViewModels
{
  public class TimeRecordsBrowserViewModel : INotifyPropertyChanged
  {
    public TimeRecordsBrowserViewModel()
    {
      SearchCommand      = new DelegateCommand(SearchAction);
      BreakdownsCommand  = new DelegateCommand(BreakdownsAction);
      ExportCommand      = new DelegateCommand(ExportAction);
      // Gives the first day of the current month at the current time of day. On the 17th, for
      // example, this adds -16 days.
      startingDate       = DateTime.Now.AddDays(-DateTime.Now.Day + 1);
      endDate            = DateTime.Now;
    }

    #region INotifyPropertyChanged Implementation

    public event PropertyChangedEventHandler PropertyChanged;

    protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
    {
      PropertyChangedEventHandler changedEvent = PropertyChanged;

      changedEvent?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    #endregion

    public ICommand SearchCommand { get; private set; }

    public ICommand BreakdownsCommand { get; set; }

    public ICommand ExportCommand { get; private set; }

    IEnumerable<TimeEntry> results;

    public IEnumerable<TimeEntry> Results
    {
      get { return results; }
      set
      {
        results = value;
        OnPropertyChanged();
      }
    }

    TelvivanApi apiInstance;
    DateTime    startingDate;
    DateTime    endDate;
    uint?       projectId;
    uint?       serviceId;
    uint?       customerId;


    IDictionary<uint, string> customers;

    public IDictionary<uint, string> Customers
    {
      get { return customers; }
      private set
      {
        customers = value;
        OnPropertyChanged();
      }
    }

    IDictionary<uint, string> projects;

    public IDictionary<uint, string> Projects
    {
      get { return projects; }
      private set
      {
        projects = value;
        OnPropertyChanged();
      }
    }

    IDictionary<uint, string> services;

    public IDictionary<uint, string> Services
    {
      get { return services; }
      private set
      {
        services = value;
        OnPropertyChanged();
      }
    }

    public DateTime StartingDate
    {
      get { return startingDate; }
      set
      {
        startingDate = value;
        OnPropertyChanged();
      }
    }

    public DateTime EndDate
    {
      get { return endDate; }
      set
      {
        endDate = value;
        OnPropertyChanged();
      }
    }

    public uint? ProjectId
    {
      get { return projectId; }
      set
      {
        // On a uint? both null > 0 and 0 > 0 are false, so null and the empty entry 0 both clear
        // the filter.
        projectId = value > 0 ? value : null;
        OnPropertyChanged();
      }
    }

    public uint? ServiceId
    {
      get { return serviceId; }
      set
      {
        serviceId = value > 0 ? value : null;
        OnPropertyChanged();
      }
    }

    public uint? CustomerId
    {
      get { return customerId; }
      set
      {
        customerId = value > 0 ? value : null;
        OnPropertyChanged();
      }
    }

    string totalTime;

    public string TotalTime
    {
      get { return totalTime; }
      private set
      {
        totalTime = value;
        OnPropertyChanged();
      }
    }

    internal void Initialize(TelvivanApi api)
    {
      apiInstance = api;
      Customers = CreateDictionaryWithEmptyRecord(apiInstance.Customers);
      Projects  = CreateDictionaryWithEmptyRecord(apiInstance.Projects);
      Services  = CreateDictionaryWithEmptyRecord(apiInstance.Services);
    }

    /// <summary>
    /// Key 0 is reserved for the empty choice, so a source that also has key 0 makes Add throw
    /// ArgumentException.
    /// </summary>
    private static Dictionary<uint, string> CreateDictionaryWithEmptyRecord(IEnumerable<KeyValuePair<uint, string>> readOnlyDictionary)
    {
      var result = new Dictionary<uint, string>
      {
        { 0, String.Empty }
      };
      foreach (var element in readOnlyDictionary)
      {
        result.Add(element.Key, element.Value);
      }
      return result;
    }

    /// <summary>
    /// Before Initialize has set the API, searching does nothing.
    /// </summary>
    private async void SearchAction(object parameter)
    {
      if (apiInstance == null)
      {
        return;
      }

      using (new WaitCursor())
      {
        Results = await apiInstance.GetTimeEntries(startingDate, endDate, CustomerId, ProjectId, ServiceId);

        // Summing ticks keeps the total exact instead of adding up fractional hours.
        TimeSpan totalDuration = TimeSpan.FromTicks(Results.Sum(r => r.Duration.Ticks));
        // Whole hours and minutes from total minutes, e.g. 125.5 minutes is shown as "2:05".
        int      hours         = (int)totalDuration.TotalMinutes / 60;
        int      minutes       = (int)totalDuration.TotalMinutes % 60;
        // Only minutes are padded to two digits and hours are not capped at 24. So 7 minutes shows
        // as "0:07" and 30 hours 15 minutes as "30:15".
        TotalTime              = String.Format("{0}:{1}", hours, minutes.ToString(CultureInfo.InvariantCulture).PadLeft(2, '0'));
      }
    }

    async void BreakdownsAction(object parameter)
    {
      // The window's DataContext must be a BreakdownsViewModel, or the cast below throws
      // InvalidCastException.
      var breakdownsWindow = new BreakdownsWindow();

      using (new WaitCursor())
      {
        // The entries are fetched again with the current filters rather than reusing Results, so
        // this works even when no search has run.
        Collection<TimeEntry> allEntries = await apiInstance.GetTimeEntries(startingDate, endDate, CustomerId, ProjectId, ServiceId);

        var breakdownViewModel = (BreakdownsViewModel)breakdownsWindow.DataContext;
        // The pattern gives the month name in the current culture, a two-digit day and a
        // four-digit year for each end of the range.
        breakdownViewModel.Initialize(allEntries, $"{startingDate.ToString("MMMM dd, yyyy")} - {endDate.ToString("MMMM dd, yyyy")}");
      }

      // The dialog opens after the using block, so the wait cursor is restored before the modal
      // window takes over.
      breakdownsWindow.ShowDialog();
    }

    void ExportAction(object parameter)
    {
      var dialog = new SaveFileDialog
      {
        FileName = "Telvivan Export",
        Filter = "Comma-separated values|*.csv",
        Title = "Export Telvivan data..."
      };

      bool? chosen = dialog.ShowDialog();

      // Only an explicit false, as returned on cancel, stops the export; null or true goes on.
      if (chosen == false)
      {
        return;
      }

      var rawCsvText = new StringBuilder();
      rawCsvText.AppendLine("Date,Customer,Project,Service,User,Annotation,Time,Duration");
      // Invariant culture fixes the date as MM/dd/yyyy. Start and end times still use the current
      // culture's short time, and Duration uses TimeSpan's default form such as 01:30:00.
      var culture = CultureInfo.InvariantCulture;

      // Uses the last search results; before any search there are none and only the header is
      // written.
      foreach (var timeEntry in results ?? Enumerable.Empty<TimeEntry>())
      {
        // The names and the annotation are quoted with their quotes doubled, and the annotation's
        // line breaks and <br /> tags are replaced by "; ", so each entry stays one line of eight
        // fields.
        rawCsvText.AppendLine($"{timeEntry.Date.ToString("d", culture)},{CsvField(timeEntry.Customer)},{CsvField(timeEntry.Project)},{CsvField(timeEntry.Service)},{CsvField(timeEntry.User)}," +
                              $"{CsvField(Regex.Replace(timeEntry.Annotation, @"(<br\s+/>|\n|\r)", "; "))},{timeEntry.StartTime.ToShortTimeString() + " - " + timeEntry.EndTime.ToShortTimeString()}," +
                              $"{timeEntry.Duration}");
      }

      // FileMode.Create replaces an existing file, and FileShare.None keeps others from opening it
      // while it is written. Encoding.UTF8 puts a byte order mark at the start.
      using (var writer = new StreamWriter(new FileStream(dialog.FileName, FileMode.Create, FileAccess.Write, FileShare.None), Encoding.UTF8))
      {
        writer.Write(rawCsvText.ToString());
      }
    }

    /// <summary>
    /// The text as one quoted CSV field, its quotes doubled.
    /// </summary>
    private static string CsvField(string text)
    {
      // Example: He said "hi" becomes "He said ""hi""" with the surrounding quotes.
      return "\"" + text.Replace("\"", "\"\"") + "\"";
    }
  }
}
