/*
 * Holds one annotation's text, client, service, duration and segment start and end as bindable
 * properties that raise PropertyChanged when a property gets a new value. Each setter compares the
 * incoming value with its field and returns early on a match, so assigning the same value raises
 * no event. Duration is a plain string that callers set; nothing here derives it from the segment
 * times.
 */
using System;
using System.ComponentModel; 
using System.Runtime.CompilerServices;
using Renbezo.TelviVanTimeTracker.Annotations;

namespace Renbezo.TelviVanTimeTracker.ViewModels
{
  public class AnnotationViewModel : INotifyPropertyChanged
  {
    #region INotifyPropertyChanged Implementation

    public event PropertyChangedEventHandler PropertyChanged;

    [NotifyPropertyChangedInvocator]
    protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
    {
      // The handler list is read once into a local, so the null test and the call use the same
      // list even if handlers are removed meanwhile.
      PropertyChangedEventHandler changedEvent = PropertyChanged;

      changedEvent?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    #endregion
    
    string annotation;

    public string Annotation
    {
      get { return annotation; }
      set
      {
        // String == compares by value, so an equal text from a different instance raises no event,
        // and null to null also counts as unchanged.
        if (value == annotation)
        {
          return;
        }

        annotation = value;
        OnPropertyChanged();
      }
    }

    string client;

    public string Client
    {
      get { return client; }
      set
      {
        if (value == client)
        {
          return;
        }

        client = value;
        OnPropertyChanged();
      }
    }

    string service;

    public string Service
    {
      get { return service; }
      set
      {
        if (value == service)
        {
          return;
        }

        service = value;
        OnPropertyChanged();
      }
    }

    string duration;

    public string Duration
    {
      get { return duration; }
      set
      {
        if (value == duration)
        {
          return;
        }

        duration = value;
        OnPropertyChanged();
      }
    }

    DateTime segmentStart;

    public DateTime SegmentStart
    {
      get { return segmentStart; }
      set
      {
        // DateTime.Equals compares ticks only, so a value that differs only in Kind counts as
        // equal and raises no event.
        if (value.Equals(segmentStart))
        {
          return;
        }

        segmentStart = value;
        OnPropertyChanged();
      }
    }

    DateTime segmentEnd;

    public DateTime SegmentEnd
    {
      get { return segmentEnd; }
      set
      {
        if (value.Equals(segmentEnd))
        {
          return;
        }

        segmentEnd = value;
        OnPropertyChanged();
      }
    }
  }
}
