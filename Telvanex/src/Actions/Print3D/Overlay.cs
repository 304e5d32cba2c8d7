/*
 * Builds a semi-transparent, non-interactive WPF overlay that draws the voxel footprint of one or
 * more print structures as black pixels on a bitmap. It keeps the overlay's rotation angle and
 * render origin in step with a transformation view model. The public CreateOverlay merges all move
 * instructions into the first structure's coordinate frame and finds their joint bounding box. The
 * private overload then draws them through DrawObject and fills the overlay's properties, and
 * CalcRenderOrigin places the pivot. Afterwards, change events of the transformation's angle,
 * centre and translation, and calls to SetUseTransformation, recompute Angle and RenderOrigin on
 * the dispatcher thread.
 */
using Telvanex.Shared.Units;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;


namespace Telvanex.Actions.Print3D
{
    /// <summary>
    /// Instances come only from CreateOverlay, since the constructor is private.
    /// </summary>
    public class Overlay :ContentControl
    {
        /// <summary>
        /// Degrees; holds the negated transformation angle, or 0 while UseTransformation is false.
        /// </summary>
        public static readonly DependencyProperty AngleProperty = DependencyProperty.Register("Angle", typeof(double), typeof(Overlay), new PropertyMetadata(0.0));
        /// <summary>
        /// ScaleX and ScaleY are copied from the camera orientation vector's X and Y when the
        /// overlay is created.
        /// </summary>
        public static readonly DependencyProperty ScaleXProperty = DependencyProperty.Register("ScaleX", typeof(double), typeof(Overlay), new PropertyMetadata(1.0));
        public static readonly DependencyProperty ScaleYProperty = DependencyProperty.Register("ScaleY", typeof(double), typeof(Overlay), new PropertyMetadata(1.0));
        /// <summary>
        /// Expressed as fractions of the overlay's size; CreateOverlay always replaces the
        /// (0.5,0.5) default with CalcRenderOrigin's result.
        /// </summary>
        public static readonly DependencyProperty RenderOriginProperty = DependencyProperty.Register("RenderOrigin", typeof(Point), typeof(Overlay), new PropertyMetadata(new Point(0.5,0.5)));

        /// <summary>
        /// When false, Angle is 0 and the origin ignores the transformation's translation and
        /// rotation centre.
        /// </summary>
        public bool UseTransformation { get; private set; }
        public TransformationBoxVM Transformation { get; }

        /// <summary>
        /// Joint bounding-box size of the merged structures, including a VoxelOffset margin on each
        /// side.
        /// </summary>
        public Length PrintStructureWidth { get; set; }
        public Length PrintStructureHeight { get; set; }

        /// <summary>
        /// Minimum corner of the merged box, relative to the first structure's frame and without
        /// the margin.
        /// </summary>
        public Length PrintStructureMinX { get; set; }
        public Length PrintStructureMinY { get; set; }

        public Vector2D PrintStructureOffset { get; set; }
        public Pos2D PrintStructureStartPos { get; set; }

        /// <summary>
        /// Structure size times DrawObject's expansion factor, so it is larger than
        /// PrintStructureWidth/Height only for padded tiny structures.
        /// </summary>
        public Length OverlayWidth { get; set; }
        public Length OverlayHeight { get; set; }

        public double Angle
        {
            get
            {
                return (double)GetValue(AngleProperty);
            }
            set
            {
                SetValue(AngleProperty, value);
            }
        }
        public double ScaleX
        {
            get
            {
                return (double)GetValue(ScaleXProperty);
            }
            set
            {
                SetValue(ScaleXProperty, value);
            }
        }
        public double ScaleY
        {
            get
            {
                return (double)GetValue(ScaleYProperty);
            }
            set
            {
                SetValue(ScaleYProperty, value);
            }
        }

        [SuppressMessage("Simplification", "IDE0004:Block kann vereinfacht werden", Justification = "Benötigt für Übersichtlichkeit")]
        public Point RenderOrigin
        {
            get
            {
                return (Point)GetValue(RenderOriginProperty);
            }
            set
            {
                SetValue(RenderOriginProperty, value);
            }
        }

        private Overlay(TransformationBoxVM transformation)
        {
            // The angle listener updates only Angle and the others only RenderOrigin, because
            // CalcRenderOrigin never reads the angle.
            transformation.RotationAngle.PropertyChanged += RotationAngle_PropertyChanged;
            transformation.RotationCenterX.PropertyChanged += TransformationChanged;
            transformation.RotationCenterY.PropertyChanged += TransformationChanged;
            transformation.TranslationX.PropertyChanged += TransformationChanged;
            transformation.TranslationY.PropertyChanged += TransformationChanged;
            Transformation = transformation;
        }

        private void TransformationChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            SetRenderOrigin();
        }

        private void RotationAngle_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            SetRotationAngle();
        }

        /// <summary>
        /// Both values depend on the flag, so both are recomputed here; the property itself has a
        /// private setter.
        /// </summary>
        public void SetUseTransformation(bool value)
        {
            UseTransformation = value;
            SetRenderOrigin();
            SetRotationAngle();
        }
        private void SetRenderOrigin()
        {
            // Dependency properties may only be set on the thread that owns the object, so the
            // assignment runs synchronously on the application dispatcher; Application.Current
            // must exist.
            System.Windows.Application.Current.Dispatcher.Invoke(() => { return RenderOrigin = CalcRenderOrigin(); });
        }
        private void SetRotationAngle()
        {
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                if (UseTransformation)
                {
                    Angle = Transformation.RotationAngle.QuantifiedValue.ToDegrees() * -1;
                }
                else
                {
                    Angle = 0;
                }
            });
        }


        /// <summary>
        /// Requires a non-empty element list and a transformation. For example, with a first start
        /// at (100,50) µm and a second at (130,50) µm, every instruction of the second gets +30 µm
        /// in X, and its MinX+30 competes for the joint minimum.
        /// </summary>
        public static Overlay CreateOverlay(IList<PrintStructure> elements, Vector cameraOrientation, TransformationBoxVM transformation, bool useTransformation)
        {
            if (elements == null)
            {
                throw new ArgumentNullException(nameof(elements));
            }
            if (elements.Count == 0)
            {
                throw new ArgumentException("Empty list", nameof(elements));
            }
            if (transformation == null)
            {
                throw new ArgumentNullException(nameof(transformation));
            }


            // The first element defines the shared frame, so its instructions and bounds are used
            // unshifted.
            PrintStructure target = elements.First();
            Length minX = target.MinX;
            Length minY = target.MinY;
            Length maxX = target.MaxX;
            Length maxY = target.MaxY;

            List<MoveInstruction> instructions = new List<MoveInstruction>(target.GetMoveInstructions().ToList());
            foreach (var element in elements.Skip(1))
            {
                Length offsetX = element.StartPos2D.X - target.StartPos2D.X;
                Length offsetY = element.StartPos2D.Y - target.StartPos2D.Y;
                // Only X and Y are shifted; Z, Pressure and the detection value are copied and the
                // last two arguments are fixed.
                instructions.AddRange(element.GetMoveInstructions().Select(m => new MoveInstruction(m.X + offsetX.ToMicrometer(), m.Y + offsetY.ToMicrometer(), m.Z, m.Pressure, m.HowWasTheVoxelDetected, 0, false)));
                minX = minX < element.MinX + offsetX ? minX : element.MinX + offsetX;
                minY = minY < element.MinY + offsetY ? minY : element.MinY + offsetY;
                maxX = maxX > element.MaxX + offsetX ? maxX : element.MaxX + offsetX;
                maxY = maxY > element.MaxY + offsetY ? maxY : element.MaxY + offsetY;
            }

            // For example, maxX 200 µm and minX 20 µm give 180 µm plus a VoxelOffset.X margin on
            // each side.
            Length width = maxX - minX + 2 * PrintStructure.VoxelOffset.X;
            Length height = maxY - minY + 2 * PrintStructure.VoxelOffset.Y;
            Vector2D offset = new Vector2D(minX, minY) - PrintStructure.VoxelOffset;
            return CreateOverlay(cameraOrientation, transformation, instructions, height, width, minX, minY, elements.First().StartPos2D, offset, useTransformation);
        }
        private static Overlay CreateOverlay(Vector cameraOrientation, TransformationBoxVM transformation, List<MoveInstruction> moveInstructions, Length printStructureHeight, Length printStructureWidth, Length printStructureMinX, Length printStructureMinY, Pos2D startPos, Vector2D offset, bool useTransformation)
        {
            // Alpha 64 of 255 gives a faint white backing behind the drawn pixels.
            Grid g = new Grid
            {
                Background = new SolidColorBrush(System.Windows.Media.Color.FromArgb(64, 255, 255, 255)),
            };
            DrawObjectReturn draw = DrawObject(moveInstructions, printStructureHeight, printStructureWidth, printStructureMinX, printStructureMinY);
            g.Children.Add(draw.img);

            // The factor is 1 unless DrawObject padded a tiny bitmap, so the overlay covers the
            // padding too.
            Length height = printStructureHeight * draw.heightExpanded;
            Length width = printStructureWidth * draw.widthExpanded;

            // IsHitTestVisible false lets mouse input pass through to whatever lies beneath.
            return new Overlay(transformation)
            {
                Content = g,
                RenderOrigin = CalcRenderOrigin(startPos, printStructureMinX, printStructureMinY, width, height, printStructureWidth, printStructureHeight, transformation, useTransformation),
                Angle = useTransformation ? transformation.RotationAngle.QuantifiedValue.ToDegrees() * -1 : 0,
                OverlayHeight = height,
                OverlayWidth = width,
                ScaleX = cameraOrientation.X,
                ScaleY = cameraOrientation.Y,

                PrintStructureHeight = printStructureHeight,
                PrintStructureWidth = printStructureWidth,
                PrintStructureOffset = offset,
                PrintStructureMinX = printStructureMinX,
                PrintStructureMinY = printStructureMinY,
                PrintStructureStartPos = startPos,

                UseTransformation = useTransformation,

                IsHitTestVisible = false
            };
        }

        /// <summary>
        /// Holds the image plus the factors by which the overlay size must grow relative to the
        /// structure, which are 1 when there is no padding.
        /// </summary>
        private struct DrawObjectReturn
        {
            public Image img;
            public double heightExpanded;
            public double widthExpanded;
        }

        /// <summary>
        /// Rasterises one pixel per micrometre and upscales small structures. It marks each voxel
        /// as a ratio-by-ratio block, pads the bitmap when both sides are tiny, and returns the
        /// image with its expansion factors.
        /// </summary>
        private static DrawObjectReturn DrawObject(IList<MoveInstruction> moveInstructions, Length elementHeight, Length elementWidth, Length minX, Length minY)
        {
            DrawObjectReturn drawReturn = new DrawObjectReturn();
            int shownWidth = (int)Math.Round(elementWidth.ToMicrometer());
            int shownHeight = (int)Math.Round(elementHeight.ToMicrometer());
            double ratio = 1;

            // Structures under 1000 µm on both sides are scaled so the longer side becomes 1000
            // px; for example, 250×100 µm gives ratio 4 and a 1000×400 bitmap.
            if (shownWidth < 1000 && shownHeight < 1000)
            {
                if (shownWidth >= shownHeight)
                {
                    ratio = (double)1000 / shownWidth;
                }
                else
                {
                    ratio = (double)1000 / shownHeight;
                }
            }

            WriteableBitmap wb = new WriteableBitmap((int)(shownWidth * ratio + 0.5), (int)(shownHeight * ratio + 0.5), 96, 96, PixelFormats.Bgra32, null);

            drawReturn.widthExpanded = 0;
            drawReturn.heightExpanded = 0;

            // Under 5 µm on both sides, padding is added. For example, 4×2 µm with ratio 250 gives
            // 4·1·250 = 1000 px wide and 2·3·250 = 1500 px high.
            if (shownWidth < 5 && shownHeight < 5)
            {
                drawReturn.widthExpanded = shownWidth * (5 - shownWidth) * ratio;
                // Rounds down to a multiple of the bytes per pixel, which is 4 for Bgra32; 1000
                // and 1500 stay unchanged.
                drawReturn.widthExpanded = (int)drawReturn.widthExpanded - drawReturn.widthExpanded % ((wb.Format.BitsPerPixel + 7) / 8);

                drawReturn.heightExpanded = shownHeight * (5 - shownHeight) * ratio;
                drawReturn.heightExpanded = (int)drawReturn.heightExpanded - drawReturn.heightExpanded % ((wb.Format.BitsPerPixel + 7) / 8);
            }

            // The write position is half the padding, so the drawing ends up centred once the
            // bitmap is enlarged below.
            Int32Rect rect = new Int32Rect((int)drawReturn.widthExpanded, (int)drawReturn.heightExpanded, wb.PixelWidth, wb.PixelHeight);

            if (drawReturn.widthExpanded != 0)
            {
                // The padding is doubled to cover both sides; in the example this gives 2000 and
                // 3000.
                drawReturn.widthExpanded *= 2;
            }

            if (drawReturn.heightExpanded != 0)
            {
                drawReturn.heightExpanded *= 2;
            }

            // pixelData is sized for the unpadded bitmap, and bitmapWidthPx equals wb.PixelWidth
            // because it uses the same expression.
            int stride = (wb.Format.BitsPerPixel + 7) / 8 * wb.PixelWidth;
            byte[] pixelData = new byte[stride * wb.PixelHeight];
            int bitmapWidthPx = (int)(shownWidth * ratio + 0.5);
            int bitmapHeightPx = (int)(shownHeight * ratio + 0.5);
            MoveInstruction? lastInstruction = null;

            for (int i = 0; i < moveInstructions.Count; i++)
            {
                // Consecutive instructions at the same X/Y are drawn once; on the first pass
                // lastInstruction is null, so the test is false.
                if (lastInstruction?.X == moveInstructions[i].X && lastInstruction?.Y == moveInstructions[i].Y)
                {
                    continue;
                }

                //Start Voxel
                int fromX = (int)((moveInstructions[i].X - minX.ToMicrometer()) * ratio);
                // Offsets from the box minimum in micrometres, times ratio and truncated; X 12 µm
                // above minX at ratio 4 gives column 48.
                int fromY = (int)((moveInstructions[i].Y - minY.ToMicrometer()) * ratio);
                //Ende
                int toX = (int)(fromX + ratio + 0.5);
                // Each block spans ratio pixels, rounded: at ratio 4 these are columns 48–51, and
                // at ratio 1 a single pixel.
                int toY = (int)(fromY + ratio + 0.5);


                for (int x = fromX; x < toX; x++)
                {
                    for (int y = fromY; y < toY; y++)
                    {
                        //Schwarz
                        pixelData[(x + (bitmapHeightPx - y - 1) * bitmapWidthPx) * 4] = 0;  //B
                        // The row is mirrored so that larger Y appears higher, since bitmap rows
                        // run top-down; each pixel is black at alpha 170.
                        pixelData[(x + (bitmapHeightPx - y - 1) * bitmapWidthPx) * 4 + 1] = 0; //G
                        pixelData[(x + (bitmapHeightPx - y - 1) * bitmapWidthPx) * 4 + 2] = 0; //R
                        pixelData[(x + (bitmapHeightPx - y - 1) * bitmapWidthPx) * 4 + 3] = 170; //A
                    }
                }
                // Only drawn instructions update lastInstruction; skipped ones share its X/Y
                // anyway.
                lastInstruction = moveInstructions[i];
            }
            if (drawReturn.widthExpanded != 0 || drawReturn.heightExpanded != 0)
            {
                // The replacement bitmap is blank and includes the doubled padding, e.g. 3000×3500
                // in the example.
                wb = new WriteableBitmap((int)(shownWidth * ratio + 0.5 + drawReturn.widthExpanded), (int)(shownHeight * ratio + 0.5 + drawReturn.heightExpanded), 96, 96, PixelFormats.Bgra32, null);
            }

            // Copies the unpadded pixels into the rectangle at the half-padding offset.
            wb.WritePixels(rect, pixelData, stride, 0);
            var img = new Image { Source = wb, SnapsToDevicePixels = true };

            // Converts the padding to a size factor: 2000/1000+1 = 3 and 3000/500+1 = 7 in the
            // example, or 1 without padding.
            drawReturn.widthExpanded = drawReturn.widthExpanded / bitmapWidthPx + 1;
            drawReturn.heightExpanded = drawReturn.heightExpanded / bitmapHeightPx + 1;

            drawReturn.img = img;
            return drawReturn;
        }

        /// <summary>
        /// Recomputes from the stored creation values, so it follows later changes of the
        /// transformation and of UseTransformation.
        /// </summary>
        private System.Windows.Point CalcRenderOrigin()
        {
            return CalcRenderOrigin(PrintStructureStartPos, PrintStructureMinX, PrintStructureMinY, OverlayWidth, OverlayHeight, PrintStructureWidth, PrintStructureHeight, Transformation, UseTransformation);
        }
        /// <summary>
        /// Starts at the bottom-left corner (0,1), since Y is mirrored, and shifts the origin to
        /// the structure's start position, or with transformation to the rotation centre. The
        /// half-padding terms account for the centred drawing.
        /// </summary>
        private static System.Windows.Point CalcRenderOrigin(Pos2D startPos, Length minX, Length minY, Length width, Length height, Length printStructureWidth, Length printStructureHeight, TransformationBoxVM transformation, bool useTransformation)
        {
            double originX = 0;
            double originY = 1;

            if (useTransformation)
            {
                // Start position moved by the transformation's translation.
                Length startX = startPos.X + transformation.TranslationX.QuantifiedValue;
                Length startY = startPos.Y + transformation.TranslationY.QuantifiedValue;

                // Rotation centre relative to the translated start.
                Length rotX = transformation.RotationCenterX.QuantifiedValue - startX;
                Length rotY = transformation.RotationCenterY.QuantifiedValue - startY;

                originX -= (minX - rotX - PrintStructure.VoxelOffset.X - (width - printStructureWidth) / 2).ToMicrometer() / width.ToMicrometer();
                originY += (minY - rotY - PrintStructure.VoxelOffset.Y - (height - printStructureHeight) / 2).ToMicrometer() / height.ToMicrometer();
            }
            else
            {
                // For example, minX − VoxelOffset.X = 20 µm with no padding and width 100 µm gives
                // originX −0.2, which is 20 µm left of the overlay's edge.
                originX -= (minX - PrintStructure.VoxelOffset.X - (width - printStructureWidth) / 2).ToMicrometer() / width.ToMicrometer();
                originY += (minY - PrintStructure.VoxelOffset.Y - (height - printStructureHeight) / 2).ToMicrometer() / height.ToMicrometer();
            }

            return new System.Windows.Point(originX, originY);
        }
    }
}
