/*
 * Holds the rows and sensitivity statistics behind the curve table, built either from a database
 * result or from a list of wrapped live results. Each constructor creates one RowData per curve,
 * and UpdateComputedResults later refills those same RowData objects by looking them up by Id, so
 * row ids must be unique and must match. A change to the shared analysis parameters copies them
 * into ComputableParameters and then recomputes the rows. Every successful recompute ends with
 * ComputeStats over the selected rows, and failures are reported through ErrorState and
 * ErrorString instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using Telvanex.Data;
using Telvanex.Data.Entities;
using Telvanex.DB;
using Telvanex.Shared.Data;
using Telvanex.Shared.Units;

namespace Telvanex.ProjectViewer
{
  public class CurvePresenterVM : DataPresenterVM, INotifyPropertyChanged
  {
    private readonly DBResult result;
    private readonly List<SWResultWrapper> swresults;
    private IAnalysisParameters iAnalysisParams;

    private bool sensitivityControl;
    private bool errorState;
    private string errorString;
    private bool enablePreview;

    private bool disposed = false;
    
    public event PropertyChangedEventHandler? PropertyChanged;

    #region Properties

    public bool SensitivityControl
    {
      get => this.sensitivityControl;
      set
      {
        this.sensitivityControl = value;
        this.Notify(nameof (SensitivityControl));
      }
    }

    public bool ErrorState
    {
      get => this.errorState;
      set
      {
        this.errorState = value;
        this.Notify(nameof (ErrorState));
      }
    }

    public string ErrorString
    {
      get => this.errorString;
      set
      {
        this.errorString = value;
        this.Notify(nameof (ErrorString));
      }
    }

    public bool EnablePreview
    {
      get => this.enablePreview;
      set
      {
        this.enablePreview = value;
        // Only a true value raises PropertyChanged; setting false updates the field without
        // notifying bindings.
        if (value)
          this.Notify(nameof (EnablePreview));
      }
    }

    #endregion
    
    private IAnalysisParameters analysisParameters;
    public IAnalysisParameters AnalysisParameters
    {
      get => analysisParameters;
      internal set
      {
        this.analysisParameters = value;
        // Each assignment rebuilds ComputableParameters from the new value before notifying.
        this.CopyParameters();
        this.Notify(nameof (AnalysisParameters));
      }
    }

    private ComputableParameters computableParameters;
    public ComputableParameters ComputableParameters
    {
      get => this.computableParameters;
      set
      {
        this.computableParameters = value;

        this.Notify(nameof (ComputableParameters));
      }
    }

    private List<RowData> computedResults;

    public List<RowData> ComputedResults
    {
      get => this.computedResults;
      set
      {
        this.computedResults = value;
        this.Notify(nameof (ComputedResults));
      }
    }

    private Sensitivity sensitivityMean;
    public Sensitivity SensitivityMean
    {
      get => this.sensitivityMean;
      set
      {
        this.sensitivityMean = value;
        this.Notify(nameof (SensitivityMean));
      }
    }

    private Sensitivity sensitivityMedian;
    public Sensitivity SensitivityMedian
    {
      get => this.sensitivityMedian;
      set
      {
        this.sensitivityMedian = value;
        this.Notify(nameof (SensitivityMedian));
      }
    }

    private Sensitivity sensitivityStdDev;
    public Sensitivity SensitivityStdDev
    {
      get => this.sensitivityStdDev;
      set
      {
        this.sensitivityStdDev = value;
        this.Notify(nameof (SensitivityStdDev));
      }
    }

    public CurvePresenterVM(DBResult result, IAnalysisParameters currentParam, bool sensitivitycontrol)
    {
      this.result = result;
      this.SensitivityControl = sensitivitycontrol;
      
      this.iAnalysisParams = currentParam;
      if (iAnalysisParams is INotifyPropertyChanged propertyChanged)
        propertyChanged.PropertyChanged += this.CurvePresenterVM_PropertyChanged;
        
      this.computedResults = new List<RowData>();
      this.AnalysisParameters = currentParam;
      this.CopyParameters();

      // A result that converts to a non-empty collection becomes a single row keyed by its own Id;
      // otherwise each child becomes a row keyed by the child's Id, which is what
      // UpdateComputedResults looks up later.
      var col = ResultToDBHelper.DbColToSwCol(this.result);
      if (col.Any())
      {
        computedResults.Add(new RowData(this.result.Id, col));
      }
      else
      {
        foreach (var child in result.Children)
          this.computedResults.Add(new RowData(child.Id, ResultToDBHelper.DbColToSwCol(child)));
      }
      // Preview is on for sensitivity control or small sets: 4 rows gives true, while 5 rows gives
      // false unless sensitivitycontrol is set.
      this.EnablePreview =  sensitivitycontrol || this.computedResults.Count < 5;
    }
    
    public CurvePresenterVM(List<SWResultWrapper> swreswraps, IAnalysisParameters currentParam, bool sensitivitycontrol)
    {
      this.swresults = swreswraps;
      this.SensitivityControl = sensitivitycontrol;
      
      this.iAnalysisParams = currentParam;
      if (iAnalysisParams is INotifyPropertyChanged propertyChanged)
        propertyChanged.PropertyChanged += this.CurvePresenterVM_PropertyChanged;
        
      this.computedResults = new List<RowData>();
      this.AnalysisParameters = currentParam;
      this.CopyParameters();

      // Rows are keyed by list index 0..n-1, which the SensitivityControl branch of
      // UpdateComputedResults relies on when it looks them up by resId.
      for (int i = 0; i < swreswraps.Count; i++)
      {
        this.computedResults.Add(new RowData(i, this.swresults[i].AcqCol));
      }
      // Rows are computed right away here, whereas the database constructor leaves computing to a
      // later UpdateComputedResults call.
      this.UpdateComputedResults();
      this.EnablePreview = sensitivitycontrol || this.computedResults.Count < 5;
    }

    protected override void Dispose(bool disposing)
    {
      if (this.disposed) return;
      // Unsubscribing stops the parameter object from calling back into a disposed view model and
      // from keeping a reference to it.
      if (disposing && this.iAnalysisParams != null)
      {
          if (iAnalysisParams is INotifyPropertyChanged propertyChanged)
          {
               propertyChanged.PropertyChanged -= this.CurvePresenterVM_PropertyChanged;
               this.iAnalysisParams = null;
          }
      }
      this.disposed = true;
      base.Dispose(disposing);
    }

    private void CurvePresenterVM_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
      // Notifications from any sender other than ProjectSummaryVM are ignored, even though the
      // handler is attached to the parameters object.
      if (!(sender is ProjectSummaryVM))
      {
        return;
      }
      this.CopyParameters();
      this.UpdateComputedResults();
    }

    private void CopyParameters()
    {
      this.ComputableParameters = new ComputableParameters(this.AnalysisParameters);
    }

    public void ComputeStats()
    {
      // With no rows selected, only the mean is reset to zero; the median and standard deviation
      // keep their previous values.
      if (computedResults == null || !(computedResults.Count(x => x.IsSelected) > 0))
      {
        this.SensitivityMean = Sensitivity.FromSI(0);
        return;
      }
      
      List<double> sensitivities = new List<double> ();

      foreach (var rowData in this.computedResults.Where(x => x.IsSelected))
      {
        if(rowData.DisplayedSensitivity != null)
          sensitivities.Add(rowData.DisplayedSensitivity.Value.ToSI());
      }
      // If no selected row has a displayed sensitivity, all three statistics are left unchanged.
      if (!sensitivities.Any())
        return;
      sensitivities.Sort ();
      int count = sensitivities.Count;
      // After sorting, the two indices meet in the middle: with 5 values both are index 2, and
      // with 4 values indices 2 and 1 are averaged.
      this.SensitivityMedian = Sensitivity.FromSI ((sensitivities.ElementAt (count / 2) + sensitivities.ElementAt ((count - 1) / 2)) * 0.5);
      this.SensitivityMean = Sensitivity.FromSI(sensitivities.Average ());
      this.SensitivityStdDev = Sensitivity.FromSI(this.ComputeStdDev (sensitivities));
    }

    private double ComputeStdDev(List<double> vectorX)
    {
      if (vectorX == null || vectorX.Count == 0)
        throw new ArgumentException ("Lengths of the investigated vectors must be the same", nameof (vectorX));
      double avg1 = vectorX.Average ();
      double num = vectorX.Sum (x => Math.Pow (x - avg1, 2.0));
      // Sample standard deviation with an n-1 divisor: for 1 and 3 the mean is 2, the squares sum
      // to 2, and the result is sqrt(2/1) ≈ 1.414; a single value gives 0.
      return vectorX.Count > 1 ? Math.Sqrt (num / (vectorX.Count - 1)) : 0.0;
    }
    
    public void UpdateComputedResults()
    {
        try
        {
            List<RowData> rowDatas = new List<RowData>();
            var initializer = new RowData.RDInitializer();

            if (this.SensitivityControl)
            {
                //Not using-statement for this results because they already exist and are live
                for (int resId = 0; resId < this.swresults.Count; resId++)
                {
                    // Single throws when no row, or more than one row, has this Id; the catch
                    // below turns that into ErrorState.
                    var resultRow = this.computedResults.Single(x => x.Id == resId);
                    //Even the live ones need to be calculated again
                    initializer.InitRowData(this.swresults[resId].AcqCol, CurveAnalysisAPI.CalcOptions.Sens,
                        ProjectSummaryVM.Instance, resultRow);
                    rowDatas.Add(resultRow);
                }
            }
            else
            {
                //If its contained in a DB we have to fetch them
                var swres = (ProtoResult) this.result.GetResultData();
                // Without stored result data the method returns early, leaving ComputedResults and
                // the statistics unchanged.
                if (swres == null)
                {
                    return;
                }
                IEnumerable<DBResult> toProcess;
                // A result that carries its own acquisition collection is processed alone,
                // matching the single-row case of the database constructor; otherwise its children
                // are processed.
                if(swres.AcqCol != null)
                {
                    toProcess = new[] {this.result };
                }
                else {
                    toProcess = result.Children;
                }
                foreach (var child in toProcess)
                {
                    // Each child is loaded deeply before conversion; a child that converts to null
                    // is skipped and drops out of ComputedResults.
                    child.LoadDeep();
                    var col = ResultToDBHelper.DbColToSwCol(child);
                    if (col == null)
                        continue;
                    // Database rows also request plot curve and preview data, while the live rows
                    // above are recomputed for sensitivity only.
                    var options = CurveAnalysisAPI.CalcOptions.Sens| CurveAnalysisAPI.CalcOptions.PlotCurve | CurveAnalysisAPI.CalcOptions.Preview;
                    var rowdata = this.computedResults.Single(x => x.Id == child.Id);
                    initializer.InitRowData(col, options, ProjectSummaryVM.Instance, rowdata);
                    rowDatas.Add(rowdata);
                }
            }
            // Assigning a new list raises ComputedResults so bindings refresh, and the statistics
            // are then recomputed from the updated rows.
            this.ComputedResults = rowDatas;
            this.ComputeStats();
        }
        catch (Exception e)
        {
            this.ErrorState = true;
            // The message joins the current call stack with the exception's own text.
            this.ErrorString = System.Environment.StackTrace + e.ToString();
        }
    }
    
    private void Notify([System.Runtime.CompilerServices.CallerMemberName] string propertyName = "")
    {
      // Copying the handler to a local keeps a concurrent unsubscribe from nulling it between the
      // check and the call.
      PropertyChangedEventHandler? propertyChanged = this.PropertyChanged;
      if (propertyChanged == null)
        return;
      propertyChanged(this, new PropertyChangedEventArgs(propertyName));
    }
  }
}
