/*
 * Turns a set of time entries into hours totals grouped three ways, by customer, project and
 * service, plus a label for the period covered. Initialize is the only producer. It sets the
 * label, groups the entries, sums each group's durations in hours rounded to two places and
 * replaces each collection with a new one. Each pair holds the hours as its key and the group name
 * as its value. Until Initialize runs, the three collections are empty.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using Renbezo.TelviVanTimeTracker.Annotations;
using ObviDor;

namespace Renbezo.TelviVanTimeTracker.ViewModels
{
  public class BreakdownsViewModel : INotifyPropertyChanged
  {
    #region INotifyPropertyChanged Implementation

    public event PropertyChangedEventHandler PropertyChanged;

    [NotifyPropertyChangedInvocator]
    protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
    {
      PropertyChangedEventHandler changedEvent = PropertyChanged;

      changedEvent?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    #endregion

    /// <summary>
    /// Starts as an empty collection so bindings see no null before Initialize.
    /// </summary>
    ObservableCollection<KeyValuePair<double, string>> breakdownByCustomer = new ObservableCollection<KeyValuePair<double, string>>();

    public ObservableCollection<KeyValuePair<double, string>> BreakdownByCustomer
    {
      get { return breakdownByCustomer; }
      // Unlike TimeSpan, there is no equality check, so every assignment raises PropertyChanged,
      // even for the same instance.
      set
      {
        breakdownByCustomer = value;
        OnPropertyChanged();
      }
    }

    ObservableCollection<KeyValuePair<double, string>> breakdownByProject = new ObservableCollection<KeyValuePair<double, string>>();

    public ObservableCollection<KeyValuePair<double, string>> BreakdownByProject
    {
      get { return breakdownByProject; }
      set
      {
        breakdownByProject = value;
        OnPropertyChanged();
      }
    }

    ObservableCollection<KeyValuePair<double, string>> breakdownByService = new ObservableCollection<KeyValuePair<double, string>>();

    public ObservableCollection<KeyValuePair<double, string>> BreakdownByService
    {
      get { return breakdownByService; }
      set
      {
        breakdownByService = value;
        OnPropertyChanged();
      }
    }

    string timeSpanField;

    /// <summary>
    /// The label text for the period the breakdowns cover.
    /// </summary>
    public string TimeSpan
    {
      get { return timeSpanField; }
      set
      {
        if (value == timeSpanField)
        {
          return;
        }

        timeSpanField = value;
        OnPropertyChanged();
      }
    }

    /// <summary>
    /// timeEntries is enumerated once per grouping, so a lazy sequence is evaluated three times.
    /// Groups keep the order in which each key first appears, and entries with a null key form
    /// their own group with a null name. Example: a customer with entries of 1h30m and 45m gives
    /// 2.25 hours. A single 20 minute entry gives 0.333…, which rounds to 0.33.
    /// </summary>
    public void Initialize(IEnumerable<TimeEntry> timeEntries, string timeSpan)
    {
      TimeSpan = timeSpan;

      // Breakdown by customer
      List<KeyValuePair<double, string>> groupByCustomer = timeEntries.GroupBy(te => te.Customer)
                                                                      .Select(g => new KeyValuePair<double, string>(Math.Round(g.Sum(te => te.Duration.TotalHours), 2), g.Key))
                                                                      .ToList();

      // Breakdown by Project
      List<KeyValuePair<double, string>> groupByProject = timeEntries.GroupBy(te => te.Project)
                                                                      .Select(g => new KeyValuePair<double, string>(Math.Round(g.Sum(te => te.Duration.TotalHours), 2), g.Key))
                                                                      .ToList();

      // Breakdown by Service
      List<KeyValuePair<double, string>> groupByService = timeEntries.GroupBy(te => te.Service)
                                                                      .Select(g => new KeyValuePair<double, string>(Math.Round(g.Sum(te => te.Duration.TotalHours), 2), g.Key))
                                                                      .ToList();

      // Each setter raises PropertyChanged after all three lists are built, so a bound view gets a
      // new collection, not item-by-item changes.
      BreakdownByCustomer = new ObservableCollection<KeyValuePair<double, string>>(groupByCustomer);
      BreakdownByProject = new ObservableCollection<KeyValuePair<double, string>>(groupByProject);
      BreakdownByService = new ObservableCollection<KeyValuePair<double, string>>(groupByService);
    }
  }
}
