/*
 * Code-behind for a curve table view backed by a CurvePresenterVM. When the control's data context
 * becomes that same view model, it asks the view model to recompute its rows on a worker thread.
 * Selecting grid rows turns their curves into plot contents that are handed to the inner plotter,
 * and ticking a row checkbox recomputes the summary statistics. Dispose releases the plotter on
 * the UI thread.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using Telvanex.Shared.Data;
using Telvanex.Shared.Units;
using Application = System.Windows.Application;

namespace Telvanex.ProjectViewer
{
  public partial class CurvePresenter : DataPresenter, INotifyPropertyChanged
  {
    private bool disposed = false;
    public event PropertyChangedEventHandler? PropertyChanged;
    public IList<PlotContent> selectedContents;

    private readonly CurvePresenterVM curvePresenterVm;

    public IList<PlotContent> SelectedContents
    {
      get => this.selectedContents;
      set
      {
        this.selectedContents = value;

        // The plotter receives the list later, on the UI thread, so this setter can run on any
        // thread; PropertyChanged fires before the plotter has the new list. A plotter that
        // Dispose has cleared by then gets nothing.
        Application.Current.Dispatcher.BeginInvoke(new Action(() => this.innerCurvePlotter?.PlottedContents = value), null);
        
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof (SelectedContents)));
      }
    }

    public CurvePresenter(CurvePresenterVM vm)
    {
      this.InitializeComponent();
      this.curvePresenterVm = vm;
      this.DataContextChanged += this.CurvePresenter_DataContextChanged;
    }

    protected override void Dispose(bool disposing)
    {
      if(disposed) return;
      if (disposing)
      {
        // Invoke is synchronous, so the plotter is disposed and cleared on the UI thread before
        // this object is marked disposed.
        Application.Current.Dispatcher.Invoke(() =>
        {
          if (innerCurvePlotter != null)
          {
          this.innerCurvePlotter.Dispose();
            this.innerCurvePlotter = null;

          }
        });
      }

      disposed = true;
      base.Dispose(disposing);
    }

    private void CurvePresenter_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
      if (!(e.NewValue is CurvePresenterVM vm))
      {
        return;
      }
      // Any other view model assigned as data context is ignored; only the one passed to the
      // constructor is refreshed.
      if (vm != this.curvePresenterVm)
      {
        return;
      }
      // The recompute runs off the UI thread, so the view model raises its change notifications
      // from a pool thread.
      ThreadPool.QueueUserWorkItem(_ => vm.UpdateComputedResults());
    }

    private void dataGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
      var curvelist = this.dataGrid.SelectedItems.Cast<RowData>().Select(x => x.CurveData).ToList();
      var selectedContents = new List<PlotContent>();
      for (var i = 0; i < curvelist.Count; i++)
      {
        // Each content gets its position in the selection as its index, so the first selected row
        // is 0.
        selectedContents.Add(new CurvePlotContent(curvelist.ElementAt(i), i));
      }

      this.SelectedContents = selectedContents;
    }
    
    private void datagridcb_OnChecked(object sender, RoutedEventArgs e)
    {
        curvePresenterVm.ComputeStats();
    }
  }
}
