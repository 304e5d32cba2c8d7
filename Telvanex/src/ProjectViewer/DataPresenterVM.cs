namespace Telvanex.ProjectViewer
{
  using System;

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
  public abstract class DataPresenterVM : IDisposable
  {
    private bool disposed = false;

    public void Dispose()
    {
      this.Dispose(true);
      GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
      this.disposed = true;
    }

    /// <summary>
    /// Reached only without an explicit Dispose. Overrides must not touch managed objects when
    /// disposing is false.
    /// </summary>
    ~DataPresenterVM()
    {
      this.Dispose(false);
    }
  }
}
