/*
 * Shows the wait cursor application-wide while an instance lives, normally inside a using block.
 * Dispose restores whatever override was active before, so nested instances unwind to the outer
 * cursor.
 */
using System;
using System.Windows.Input;

namespace Renbezo.TelviVanTimeTracker
{
  public class WaitCursor : IDisposable
  {
    private readonly Cursor previousCursor;

    public WaitCursor()
    {
      previousCursor = Mouse.OverrideCursor;

      Mouse.OverrideCursor = Cursors.Wait;
    }

    public void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
      if (disposing)
      {
        Mouse.OverrideCursor = previousCursor;
      }
    }
  }
}
