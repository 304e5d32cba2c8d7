/*
 * Copies one SharpPoint into a packet with settable properties that the renderer can mark and
 * reposition. Its pixel coordinates start as given by the source point and are later rewritten in
 * place to screen coordinates by PlotRenderer.InitPointPx.
 */
using System.Drawing;
using System.Windows;
using Color = System.Windows.Media.Color;
using Point = System.Windows.Point;
using vec3 = System.Numerics.Vector3;
using CurveAnalysisAPI;

namespace Telvanex.ProjectViewer
{
    //Manages the bare minimum to display special points on a curve store pixel and real coordinates, coordinate index, tag name, description + context, graph letter
    public class PointPacket
    {
        public PointPacket(SharpPoint point, string graphletter, byte[] color)
        {
            Point = new Point(point.Xreal, point.Yreal);
            Index = point.index;
            RawPixelCoord = new PixelPoint(point.pixelXraw, point.pixelYraw);
            RealPixelCoord = new PixelPoint(point.pixelXreal, point.pixelYreal);
            // A point counts as drawable only if it was both initialized and successfully
            // determined; DrawSpecialPoints skips the rest.
            Initialized = point.initialized && point.successfullyDetermined;
            Name = point.name;
            DescriptionTxt = point.description;
            Context = point.context;
            GraphLetter = graphletter;
            // The array reference is stored as passed; ColorHelpers.BytesToBrush turns it into a
            // brush at draw time.
            PointColor = color;
        }

        public Point Point { get; set; }
        public int Index { get; set; }
        public PixelPoint RealPixelCoord { get; set; }
        public PixelPoint RawPixelCoord { get; set; }
        public bool Initialized { get; set; }
        public string Name { get; set; }
        public string Context { get; set; }
        public string DescriptionTxt { get; set; }
        public string GraphLetter { get; set; }
        public byte[] PointColor { get; set; }
    }
}
