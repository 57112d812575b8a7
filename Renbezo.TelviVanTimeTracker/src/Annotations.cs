using System;

namespace Renbezo.TelviVanTimeTracker.Annotations
{
  /// <summary>
  /// Marks the method that raises PropertyChanged in a view model; it carries no behaviour.
  /// </summary>
  [AttributeUsage(AttributeTargets.Method)]
  public sealed class NotifyPropertyChangedInvocatorAttribute : Attribute
  {
  }
}
