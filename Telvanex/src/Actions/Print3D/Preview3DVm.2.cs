/*
 * Builds a 3D preview of a print job for a modal dialog that has only an OK button. The
 * constructor starts background work that turns each move instruction into a small sphere and adds
 * a separate sphere marking the approach point. That work also builds a floor quad spanning both,
 * freezes all three meshes, and hands them to the UI thread through the geometry properties. Those
 * properties raise PropertyChanged for binding. A wait cursor is shown while the work runs and is
 * reset on success or on failure.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Media3D;
using Telvanex.Controls.Dialogs;

using Telvanex.Controls.Util;

namespace Telvanex.Actions.Print3D
{
    public class Preview3DVm : IModalContentManager, INotifyPropertyChanged
    {
        private MeshGeometry3D structureGeometry;
        private MeshGeometry3D floorGeometry;
        private MeshGeometry3D approachPointGeometry;

        public event Action<bool> CloseRequested;
        public event PropertyChangedEventHandler PropertyChanged;

        #region Properties

        public MeshGeometry3D StructureGeometry
        {
            get => structureGeometry;
            set
            {
                // Static Equals returns true when both are null or both are the same mesh, so
                // reassigning the current mesh raises no notification.
                if (Equals(structureGeometry, value))
                    return;

                structureGeometry = value;
                NotifyPropertyChanged();
            }
        }

        public MeshGeometry3D FloorGeometry
        {
            get => floorGeometry;
            set
            {
                if (Equals(floorGeometry, value))
                    return;

                floorGeometry = value;
                NotifyPropertyChanged();
            }
        }

        public MeshGeometry3D ApproachPointGeometry
        {
            get => approachPointGeometry;
            set
            {
                if (Equals(approachPointGeometry, value))
                    return;

                approachPointGeometry = value;
                NotifyPropertyChanged();
            }
        }

        #endregion

        /// <summary>
        /// These settings give the dialog a single default OK button and no way to cancel.
        /// </summary>
        public bool ShowModalDialogOk => true;
        public bool ShowModalDialogCancel => false;
        public bool IsModalDialogOkEnabled => true;
        public bool IsModalDialogOkDefault => true;
        public bool CanCancelModalDialog => false;

        /// <summary>
        /// Returns at once, and the geometry properties stay null until the background work
        /// completes. The continuation runs only if UpdateModel throws, so its cursor reset is the
        /// error path.
        /// </summary>
        public Preview3DVm(PrintStructure printData)
        {
            Task.Run(() => UpdateModel(printData)).ContinueWith(t =>
            {
                // Reading Exception marks the fault as observed, so it is not reported later as an
                // unobserved task exception.
                _ = t.Exception;
                Application.Current.Dispatcher.Invoke(() => Mouse.OverrideCursor = System.Windows.Input.Cursors.Arrow);
            }, TaskContinuationOptions.OnlyOnFaulted);
        }

        public void ModalDialogCancelled()
        {
        }

        private void UpdateModel(PrintStructure printData)
        {
            // With no print data nothing is built and the cursor is never changed, so there is
            // nothing to reset.
            if (printData == null)
                return;

            Application.Current.Dispatcher.Invoke(() => Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait);

            var moveInstructions = printData.GetMoveInstructions();
            // Needs at least one move instruction, because First() throws on an empty sequence.
            // This runs inside Task.Run, so a fault is caught by the continuation in the constructor,
            // which resets the wait cursor set above.
            var firstInstr = moveInstructions.First();
            MeshGeometry3D approachPoint = new MeshGeometry3D();
            // The approach point lies under the first instruction, which the structure below puts
            // at X = Y = 0.
            AddSphere(new Point3D(0, 0, 0), approachPoint);
            // A frozen Freezable can be read from other threads, which is what lets the UI thread
            // use meshes built on this worker thread.
            approachPoint.Freeze();
            MeshGeometry3D structure = new MeshGeometry3D();

            // X and Y are taken relative to the first instruction and negated, while Z is kept as
            // given. Example: first (10, 5, 0) and instruction (12, 5, 1) give a sphere at (-2, 0,
            // 1).
            foreach (var instruction in moveInstructions)
                AddSphere(new Point3D(firstInstr.X - instruction.X, firstInstr.Y - instruction.Y, instruction.Z), structure);
            
            structure.Freeze();
            var floor = GetFloor(structure, approachPoint);
            floor.Freeze();
            
            // Property setters run on the UI thread, because bindings and PropertyChanged handlers
            // expect changes there.
            Application.Current.Dispatcher.Invoke(() =>
            {
                FloorGeometry = floor;
                ApproachPointGeometry = approachPoint;
                StructureGeometry = structure;

                // Reset cursor
                Mouse.OverrideCursor = System.Windows.Input.Cursors.Arrow;
            });
        }

        /// <summary>
        /// Builds a flat two-triangle quad with normals pointing +Z, centred on the structure's XY
        /// centre and placed at the approach point's height.
        /// </summary>
        private MeshGeometry3D GetFloor(MeshGeometry3D structure, MeshGeometry3D approachPoint)
        {
            MeshGeometry3D plane = new MeshGeometry3D();

            Point structCenter = new Point(structure.Bounds.Location.X + structure.Bounds.SizeX / 2,
                structure.Bounds.Location.Y + structure.Bounds.SizeY / 2);
            Point approachCenter = new Point(approachPoint.Bounds.Location.X + approachPoint.Bounds.SizeX / 2, 
                approachPoint.Bounds.Location.Y + approachPoint.Bounds.SizeY / 2);

            // Each half-extent is 1.2 times the centre-to-centre distance, so the quad reaches
            // past the approach point by 20%. Example: structure centre X = 10 and approach X = 0
            // give width 12, so the quad runs from X = -2 to X = 22. If the two centres share an X
            // or Y, that extent is zero.
            double width = Math.Abs(structCenter.X - approachCenter.X) * 1.2; // +20%
            double height = Math.Abs(structCenter.Y - approachCenter.Y) * 1.2; // +20%

            // This is the Z centre of the approach sphere. With that sphere at the origin, its
            // bounds run from -0.5 to 0.5, giving floorZ = 0.
            double floorZ = approachPoint.Bounds.Location.Z + approachPoint.Bounds.SizeZ / 2;

            // leftX is the larger X and rightX the smaller. Texture corners and triangle indices
            // below follow this vertex order.
            double leftX = structCenter.X + width;
            double rightX = structCenter.X - width;
            double topY = structCenter.Y - height;
            double bottomY = structCenter.Y + height;

            plane.Positions.Add(new Point3D(leftX, topY, floorZ));
            plane.Positions.Add(new Point3D(leftX, bottomY, floorZ));
            plane.Positions.Add(new Point3D(rightX, topY, floorZ));
            plane.Positions.Add(new Point3D(rightX, bottomY, floorZ));

            Vector3D normalDir = new Vector3D(0, 0, 1);
            for (int i = 0; i < 4; i++)
                plane.Normals.Add(normalDir);

            // Add corner coordinates
            plane.TextureCoordinates.Add(new Point(0, 0));
            plane.TextureCoordinates.Add(new Point(0, 1));
            plane.TextureCoordinates.Add(new Point(1, 0));
            plane.TextureCoordinates.Add(new Point(1, 1));

            // With leftX > rightX and bottomY > topY, both triangles wind counter-clockwise seen
            // from +Z, so their front faces agree with the +Z normals.
            plane.TriangleIndices.Add(0);
            plane.TriangleIndices.Add(1);
            plane.TriangleIndices.Add(2);
            plane.TriangleIndices.Add(2);
            plane.TriangleIndices.Add(1);
            plane.TriangleIndices.Add(3);

            return plane;
        }

        /// <summary>
        /// Appends a sphere of radius 0.5 to mesh without touching existing data. It adds (latDiv +
        /// 1) * div = 9 * 12 = 108 vertices and 12 + 6 * 24 + 12 = 168 triangles.
        /// </summary>
        private void AddSphere(Point3D center, MeshGeometry3D mesh)
        {
            int div = 12;
            int latDiv = 8;
            // All indices below are offset by the vertex count already in the mesh, so many
            // spheres can share one mesh. The second sphere's indices start at 108.
            int firstMeridianPoint = mesh.Positions.Count;
            int i, j;

            // Positions (vertices)
            for (i = 0; i <= latDiv; ++i)
            {
                // Latitude runs 0 to PI over rings 0 to 8. At rings 0 and 8, sin(latitude) is 0,
                // so all 12 vertices of those rings coincide at a pole.
                double latitude = i * Math.PI / latDiv;
                for (j = 0; j < div; ++j)
                {
                    // Calculate normal
                    double longitude = j * 2 * Math.PI / div;
                    double x = Math.Cos(longitude) * Math.Sin(latitude);
                    double y = Math.Sin(longitude) * Math.Sin(latitude);
                    double z = Math.Cos(latitude);

                    Vector3D normal = new Vector3D(x, y, z);
                    // The unit normal scaled by 0.5 gives a sphere one unit across.
                    Point3D point = center + 0.5 * normal;

                    // Add position, normal and coordinate
                    mesh.Positions.Add(point);
                    mesh.Normals.Add(normal);
                    // u follows the ring and v the longitude. v never reaches 1, because the seam
                    // is closed by wrapping indices with modulo rather than by a duplicate vertex
                    // column.
                    mesh.TextureCoordinates.Add(new Point((double)i / latDiv, (double)j / div));
                }
            }

            // Define triangles - first half and last half
            int northIndex = firstMeridianPoint;
            // The cap joins the pole ring 0 to ring 1, one triangle per longitude step. Its three
            // points are distinct, since the pole ring's points all coincide.
            int equatorIndex = firstMeridianPoint + div;

            // First half
            for (i = 0; i < div; ++i)
            {
                mesh.TriangleIndices.Add(northIndex + i);
                mesh.TriangleIndices.Add(equatorIndex + i);
                mesh.TriangleIndices.Add(equatorIndex + (i + 1) % div);
            }

            // In between
            for (j = 1; j < latDiv - 1; ++j)
            {
                // Rows j = 1 to 6 join ring j to ring j + 1 with two triangles per quad. Together
                // with the two caps, this covers all eight bands.
                northIndex = firstMeridianPoint + j * div;
                equatorIndex = firstMeridianPoint + (j + 1) * div;

                for (i = 0; i < div; ++i)
                {
                    mesh.TriangleIndices.Add(northIndex + i);
                    mesh.TriangleIndices.Add(equatorIndex + i);
                    mesh.TriangleIndices.Add(northIndex + (i + 1) % div);

                    mesh.TriangleIndices.Add(northIndex + (i + 1) % div);
                    mesh.TriangleIndices.Add(equatorIndex + i);
                    mesh.TriangleIndices.Add(equatorIndex + (i + 1) % div);
                }
            }

            // Last half
            northIndex = firstMeridianPoint + (latDiv - 1) * div;
            // Ring 8 is the south pole, so each triangle here also has exactly one pole vertex.
            equatorIndex = firstMeridianPoint + latDiv * div;
            for (i = 0; i < div; ++i)
            {
                mesh.TriangleIndices.Add(northIndex + i);
                mesh.TriangleIndices.Add(equatorIndex + i);
                mesh.TriangleIndices.Add(northIndex + (i + 1) % div);
            }
        }

        /// <summary>
        /// CallerMemberName fills name with the calling property's name, so setters call this
        /// without arguments.
        /// </summary>
        private void NotifyPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string name = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
