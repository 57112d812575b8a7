/*
 * Keeps the state of a new-project form for data binding. The project name and the selected
 * customer raise PropertyChanged only when their value really changes. Initialize fills the
 * customer name list once from an ObviDor TelvivanApi and must run before that list is shown;
 * until then Customers is an empty list, not null.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using Renbezo.TelviVanTimeTracker.Annotations;
using ObviDor;

namespace Renbezo.TelviVanTimeTracker.ViewModels
{
  /// <summary>
  /// Backs the new project dialog: the project's name and the customer it is created under.
  /// </summary>
  public class NewProjectViewModel : INotifyPropertyChanged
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

    string projectName;

    public string ProjectName
    {
      get { return projectName; }
      set
      {
        // An equal value returns early, so bindings get no change notice for a write that changes
        // nothing. String == compares content, so writing null over null also returns here.
        if (value == projectName)
        {
          return;
        }

        projectName = value;
        OnPropertyChanged();
      }
    }

    IList<string> customers = new List<string>();

    public IList<string> Customers
    {
      get { return customers; }
      // Only Initialize replaces the list. There is no equality check, so every call raises
      // PropertyChanged for Customers.
      private set
      {
        customers = value;
        OnPropertyChanged();
      }
    }

    string selectedCustomer;

    /// <summary>
    /// The chosen customer's name.
    /// </summary>
    public string SelectedCustomer
    {
      get { return selectedCustomer; }
      set
      {
        if (value == selectedCustomer)
        {
          return;
        }

        selectedCustomer = value;
        OnPropertyChanged();
      }
    }

    public void Initialize(TelvivanApi api, string projectName)
    {
      ProjectName = projectName;
      // ToList copies only the customer names, in the dictionary's order, and drops their ids, so
      // SelectedCustomer can only hold a name. Later changes to api's dictionary don't reach this
      // list. A null api throws after ProjectName has already been set.
      Customers = api.Customers.Values.ToList();
    }
  }
}
