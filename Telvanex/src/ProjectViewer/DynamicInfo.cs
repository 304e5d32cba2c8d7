/*
 * Bundles the points to display, a list of integer offsets and a plot package into one holder;
 * callers can replace all three members.
 */
using System.Collections.Generic;

namespace Telvanex.ProjectViewer
{  
  public class DynamicInfo
  {
    public List<PointPacket> DisplayedPoints { get; set; }
    public List<int> Offsets { get; set; }
    public PlotPackage PlotPackage;
    
    /// <summary>
    /// All three members start non-null and empty.
    /// </summary>
    public DynamicInfo()
    {
      this.PlotPackage = new PlotPackage();
      DisplayedPoints = new List<PointPacket>();
      Offsets = new List<int>();
    }
  }
}
