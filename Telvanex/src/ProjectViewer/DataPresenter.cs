using System.Windows.Controls;
using System;

namespace Telvanex.ProjectViewer
{
  /// <summary>Serves as a base class for all data presenters.</summary>
  /// <remarks>
  /// A data presenter controls the visualization of data points and hides all
  /// visualization details from the user. Data presenters are UI elements
  /// that are intended as tab items in the project view.
  /// 
  /// Everey DataPresenter contains a child of type AbstractPlotter. The plotter
  /// is used to visualize the data. It inherits from Canvas to allow drawing
  /// data and receiving some mouse events. The plot can be zoomed and scrolled.
  /// </remarks>
  public abstract class DataPresenter : UserControl, IDisposable
  {
    private bool disposed = false;

    public static bool DisposeControls => true;
      
    
    /// <summary>
    /// After Dispose(true) the finalizer is suppressed, so Dispose(false) runs only when Dispose
    /// was never called.
    /// </summary>
    public void Dispose()
    {
      this.Dispose(true);
      GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Overrides run their own cleanup first and then call this base, as CurvePresenter does.
    /// </summary>
    protected virtual void Dispose(bool disposing) 
    {
      this.disposed = true;
    }

    ~DataPresenter()
    {
      this.Dispose(false);
    }
  }
}
