/*
 * Finds a reference marker in a camera frame or an image file with OpenCV, and reports where the
 * marker's centre lies relative to the image centre. The template paths try a grayscale template
 * at four right-angle rotations, or under five preprocessing filters. Each variant is scored with
 * TemplateMatchAtMultipleScales, and the highest normalised correlation wins. The dark-area path
 * instead scans rows for long runs of near-black pixels and checks their height with
 * MeasureVerticalHeight. The camera paths turn a raw frame into a Mat through BinaryImageToMat and
 * convert the pixel offset through digital zoom and sensor size into micrometres.
 * RunGreyscaleDetection3 also refines the matched centre with the edge probes in
 * DetectEdgeThickness and GrowLineThicknessUntilEdge.
 */
using Telvanex.Classes;
using Telvanex.Devices;
using Telvanex.InstrumentController;
using Telvanex.Shared.Logging;
using Telvanex.Shared.Units;
using OpenCvSharp;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using Vector = System.Windows.Vector;

namespace Telvanex.Actions.InitializeHardware
{
    /// <summary>
    /// Holds no instance state: every method is static, and the class-wide logger is the only
    /// static field.
    /// </summary>
    public class TemplatePreprocessor
    {
        
        #region 
        /// <summary>
        /// Used only to warn when the dark-area visualisation cannot be saved; all other progress
        /// is reported through Console.
        /// </summary>
        private static readonly log4net.ILog logger =
            LogFactory.GetLogger(typeof(TemplatePreprocessor));

        /// <summary>
        /// Probes right, left, down and up from center with GrowLineThicknessUntilEdge and turns
        /// each raw band width into a distance from the probe axis. The probe meets a new offset
        /// only at even widths, so an edge at offset k comes back as width 2k−1, and (2k−1)/2+1
        /// recovers k. For example, an edge 3 px off the axis returns width 5 and is stored as 3.
        /// An edge on the axis itself (width 1) is stored as 1, and a probe that never finds an
        /// edge is stored as 300/2+1 = 151 with EdgeSide.None.
        /// </summary>
        private static ThicknessDetectionResult DetectEdgeThickness(Mat grayImage, Point center, int lineLength, double threshold)
        {
            // Test right
            var rightResult = GrowLineThicknessUntilEdge(grayImage, center, new Point(1, 0), lineLength, threshold);
            
            // Test left
            var leftResult = GrowLineThicknessUntilEdge(grayImage, center, new Point(-1, 0), lineLength, threshold);
            
            // Test down
            var downResult = GrowLineThicknessUntilEdge(grayImage, center, new Point(0, 1), lineLength, threshold);
            
            // Test up
            var upResult = GrowLineThicknessUntilEdge(grayImage, center, new Point(0, -1), lineLength, threshold);

            return new ThicknessDetectionResult
            {
                
                RightThickness = (rightResult.Thickness / 2) + 1,
                RightEdgeSide = rightResult.EdgeSide,
                LeftThickness = (leftResult.Thickness / 2) + 1,
                LeftEdgeSide = leftResult.EdgeSide,
                DownThickness = (downResult.Thickness / 2) + 1,
                DownEdgeSide = downResult.EdgeSide,
                UpThickness = (upResult.Thickness / 2) + 1,
                UpEdgeSide = upResult.EdgeSide,
            };
        }
        /// <summary>
        /// Sweeps two lines parallel to direction, starting one step past center and lineLength
        /// pixels long, at ±thickness/2 pixels off the axis. The width grows by one each round
        /// until a sampled pixel differs from the center pixel by more than threshold. It returns
        /// the last width that stayed free of such a pixel, plus which of the two lines met the
        /// edge. Samples that fall outside the image are skipped rather than treated as edges.
        /// </summary>
        private static LineThicknessResult GrowLineThicknessUntilEdge(
   Mat grayImage,
   Point center,
   Point direction,
   int lineLength,
   double threshold)
        {
            // Caps the sweep at an offset of 150 px on either side; if no edge is met, the result
            // is width 300 with EdgeSide.None.
            const int maxLineThickness = 300;
            // Trails the loop counter by one round, so it holds the widest band already known to
            // be edge-free when a later round finds an edge.
            int lineThickness = 1; // Start with single pixel

            // Check if starting point is valid
            if (!IsPointInBounds(center, grayImage))
            {
                // A start outside the image reports width 1 and no side; DetectEdgeThickness turns
                // this into 1 and RunGreyscaleDetection3 into a zero shift.
                return new LineThicknessResult { Thickness = 1, EdgeSide = EdgeSide.None };
            }

            // Every later sample is compared with this single reference value, so the value of the
            // center pixel alone sets what counts as an edge for all four probes.
            byte centerValue = grayImage.At<byte>(center.Y, center.X);

            // Grow perpendicular lines from center until edge is found
            for (int thickness = 1; thickness <= maxLineThickness; thickness++)
            {
                // Calculate perpendicular direction (90 degrees to main direction)
                int perpDx = direction.Y;
                // Swapping the components gives the perpendicular axis but not a fixed side. Right
                // (1,0) offsets along +Y, left (−1,0) along −Y, down (0,1) along +X, and up (0,−1)
                // along −X. RunGreyscaleDetection3 negates the sign for the left and up probes to
                // undo this.
                int perpDy = direction.X;

                // Check lines at distance 'thickness/2' on either side
                int offset = thickness / 2;

                // The integer halving above turns widths 1, 2, 3, 4, 5, 6 into offsets 0, 1, 1, 2,
                // 2, 3. An odd width therefore re-samples the previous offset, so an edge can
                // first appear only at width 1 or at an even width. At width 1 both lines lie on
                // the axis itself.
                bool edgeFound = false;
                var edgeSide = EdgeSide.None;

                // Check along the main direction
                for (int t = 1; t <= lineLength; t++)
                {
                    // t starts at 1, so the center pixel itself is never tested; the probe reaches
                    // exactly lineLength pixels along direction.
                    Point basePoint = new Point(
                        center.X + direction.X * t,
                        center.Y + direction.Y * t
                    );

                    // Check positive offset line
                    Point offsetPoint = new Point(
                        basePoint.X + perpDx * offset,
                        basePoint.Y + perpDy * offset
                    );

                    // Check negative offset line
                    Point negOffsetPoint = new Point(
                        basePoint.X - perpDx * offset,
                        basePoint.Y - perpDy * offset
                    );

                    // Check positive offset
                    if (IsPointInBounds(offsetPoint, grayImage))
                    {
                        // At takes the row first, hence Y before X.
                        byte currentValue = grayImage.At<byte>(offsetPoint.Y, offsetPoint.X);
                        // Subtracting two bytes promotes them to int, so the difference may be
                        // negative before Math.Abs. For example, a center of 20 and a sample of
                        // 200 give 180, which exceeds a threshold of 170.
                        double intensityDiff = Math.Abs(currentValue - centerValue);

                        // The test is strictly greater, so a difference equal to threshold counts
                        // as no edge.
                        if (intensityDiff > threshold)
                        {
                            edgeFound = true;
                            edgeSide = EdgeSide.PositiveOffset;
                            Console.WriteLine($"   Edge detected at thickness {thickness}, intensity change: {intensityDiff:F1}, side: PositiveOffset");
                            // The break leaves only the sweep along t. Since the positive line is
                            // tested before the negative one at each t, a step where both would
                            // trigger reports PositiveOffset.
                            break;
                        }
                    }

                    // Check negative offset
                    if (IsPointInBounds(negOffsetPoint, grayImage))
                    {
                        // Runs only when the positive line at this step did not trigger or lay
                        // outside the image.
                        byte currentValue = grayImage.At<byte>(negOffsetPoint.Y, negOffsetPoint.X);
                        double intensityDiff = Math.Abs(currentValue - centerValue);

                        if (intensityDiff > threshold)
                        {
                            edgeFound = true;
                            edgeSide = EdgeSide.NegativeOffset;
                            Console.WriteLine($"   Edge detected at thickness {thickness}, intensity change: {intensityDiff:F1}, side: NegativeOffset");
                            break;
                        }
                    }
                }

                // Any hit ends the widening and reports the width from the previous round, not the
                // width that found the edge.
                if (edgeFound)
                {
                    return new LineThicknessResult { Thickness = lineThickness, EdgeSide = edgeSide };
                }

                // Reached only when every in-bounds sample at this width matched the center, so
                // this width becomes the new edge-free best.
                lineThickness = thickness;
            }

            // No edge within maxLineThickness, so lineThickness has reached 300 here.
            return new LineThicknessResult { Thickness = lineThickness, EdgeSide = EdgeSide.None };
        }

        /// <summary>
        /// Uses half-open bounds: valid X runs from 0 to Width−1 and valid Y from 0 to Height−1.
        /// </summary>
        private static bool IsPointInBounds(Point point, Mat image)
        {
            return point.X >= 0 && point.X < image.Width &&
                   point.Y >= 0 && point.Y < image.Height;
        }

        /// <summary>
        /// File-based form of the rotation search. It loads a photo from disk and a template
        /// through TemplateManager, then tries the template at four right-angle rotations and
        /// 0.8–1.2× scale. The winning box, both centres and the offset line are drawn into a PNG
        /// at outputPath. The returned offset stays in image pixels (+X right, +Y down) with no
        /// micrometre conversion. Below minConfidence, the photo is stamped as not detected,
        /// written to outputPath, and IsDetected is false.
        /// </summary>
        public static DetectionResult RunGreyscaleDetectionRotationRobustTest(
                string photoPath,
                string outputPath,
                double minConfidence = 0.5,
                string templateMarker = "ReducedGrayscaleMarker.png")
        {
            Console.WriteLine("=== TEST: ROTATION-ROBUST GRAYSCALE DETECTION ===\n");

            // Ensure output path is PNG
            if (!outputPath.EndsWith(".png", StringComparison.OrdinalIgnoreCase))
            {
                // Cv2.ImWrite picks its encoder from the file extension, so any other extension is
                // replaced; for example result.jpg becomes result.png.
                outputPath = Path.ChangeExtension(outputPath, ".png");
            }

            // Ensure output directory exists
            string? outputDir = Path.GetDirectoryName(outputPath);
            // A bare file name has an empty directory part, so no folder is created and the file
            // is written relative to the current working directory.
            if (!string.IsNullOrEmpty(outputDir))
            {
                Directory.CreateDirectory(outputDir);
            }

            // Load images
            Console.WriteLine($"Loading photo: {photoPath}");
            // ImRead reports a missing or unreadable file with an empty Mat rather than an
            // exception, hence the explicit check.
            Mat photo = Cv2.ImRead(photoPath, ImreadModes.Color);
            if (photo.Empty())
            {
                throw new FileNotFoundException($"Photo not found: {photoPath}");
            }

            Console.WriteLine($"Loading template: {templateMarker}");
            string templatePath = Classes.TemplateManager.GetTemplatePath(templateMarker);
            // The template is read as single-channel 8-bit so it has the same type as photoGray,
            // which MatchTemplate requires.
            Mat template = Cv2.ImRead(templatePath, ImreadModes.Grayscale);
            if (template.Empty())
            {
                throw new FileNotFoundException($"Template not found: {templateMarker}");
            }

            // Convert photo to grayscale
            Mat photoGray = new Mat();
            // ImreadModes.Color always yields three BGR channels, so the conversion branch is the
            // one taken for file input.
            if (photo.Channels() > 1)
            {
                Cv2.CvtColor(photo, photoGray, ColorConversionCodes.BGR2GRAY);
            }
            else
            {
                photoGray = photo.Clone();
            }

            Console.WriteLine($"Template: {template.Width}x{template.Height}");
            Console.WriteLine($"Photo: {photo.Width}x{photo.Height}\n");

            // Test all rotations
            double[] rotations = { 0, 90, 180, 270 };
            // One entry per rotation: the angle plus the best score, top-left match location and
            // scale found for it.
            var rotationResults = new List<(double angle, double confidence, Point location, double scale)>();

            foreach (double rotation in rotations)
            {
                Console.WriteLine($"Testing rotation: {rotation}°");

                // Rotate template
                Mat rotatedTemplate;
                // 0° needs no warp. The clone lets the loop dispose rotatedTemplate the same way
                // in every case without freeing template, which is still needed later.
                if (rotation == 0)
                {
                    rotatedTemplate = template.Clone();
                }
                else
                {
                    // Get rotation matrix
                    Point2f center = new Point2f(template.Width / 2.0f, template.Height / 2.0f);
                    // OpenCV treats a positive angle as counter-clockwise in image coordinates.
                    // The rotation is about the template's centre, with scale 1.
                    Mat rotationMatrix = Cv2.GetRotationMatrix2D(center, rotation, 1.0);

                    // Calculate new bounding box
                    double cos = Math.Abs(rotationMatrix.At<double>(0, 0));
                    double sin = Math.Abs(rotationMatrix.At<double>(0, 1));
                    // The absolute cosine and sine give the axis-aligned size of the rotated
                    // rectangle. For example, a 100×60 template at 90° has cos≈0 and sin=1, so the
                    // canvas becomes 60 wide and 100 high; at 180° it stays 100×60.
                    int newWidth = (int)((template.Height * sin) + (template.Width * cos));
                    int newHeight = (int)((template.Height * cos) + (template.Width * sin));

                    // Adjust rotation matrix
                    rotationMatrix.At<double>(0, 2) += (newWidth / 2.0) - center.X;
                    // Shifting the translation column by the distance between the old and new
                    // centres places the rotated template in the middle of the new canvas. Without
                    // it, a non-square template rotated by 90° or 270° would be partly cropped.
                    rotationMatrix.At<double>(1, 2) += (newHeight / 2.0) - center.Y;

                    rotatedTemplate = new Mat();
                    // BorderTypes.Constant fills canvas areas the template does not cover with
                    // OpenCV's default border value of 0. Those black pixels take part in the
                    // matching.
                    Cv2.WarpAffine(template, rotatedTemplate, rotationMatrix,
                        new Size(newWidth, newHeight),
                        InterpolationFlags.Linear,
                        BorderTypes.Constant);

                    rotationMatrix.Dispose();
                }

                // Test this rotation
                var result = TemplateMatchAtMultipleScales(rotatedTemplate, photoGray, 0.8, 1.2, 0.05);
                rotationResults.Add((rotation, result.confidence, result.location, result.scale));

                Console.WriteLine($"   → Confidence: {result.confidence:F3}");

                // Only the score tuple is kept, so the warped template can be freed before the
                // next rotation.
                rotatedTemplate.Dispose();
            }

            Console.WriteLine();

            // Find best rotation
            var bestRotation = rotationResults.OrderByDescending(r => r.confidence).First();
            Console.WriteLine($"🏆 BEST MATCH: {bestRotation.angle}° rotation");
            Console.WriteLine($"   Confidence: {bestRotation.confidence:F3}");
            Console.WriteLine($"   Scale: {bestRotation.scale:F2}x\n");

            // Check if confidence is too low
            if (bestRotation.confidence < minConfidence)
            {
                Console.WriteLine($"❌ DETECTION FAILED: Best confidence {bestRotation.confidence:F3} < {minConfidence:F3}");
                // The failure image goes to the same outputPath that a success would use, so the
                // file always reflects the latest run.
                SaveFailedDetection(photo, outputPath);

                template.Dispose();
                photo.Dispose();
                photoGray.Dispose();

                return new DetectionResult { IsDetected = false };
            }

            // Get the best rotated template for visualization
            Mat bestRotatedTemplate;
            // The winning rotation is warped again because every trial template was disposed in
            // the loop. The steps repeat the ones above, so the size recovered here is the size
            // that was scored.
            if (bestRotation.angle == 0)
            {
                bestRotatedTemplate = template.Clone();
            }
            else
            {
                // Get rotation matrix
                Point2f center = new Point2f(template.Width / 2.0f, template.Height / 2.0f);
                Mat rotationMatrix = Cv2.GetRotationMatrix2D(center, bestRotation.angle, 1.0);

                // Calculate new bounding box
                double cos = Math.Abs(rotationMatrix.At<double>(0, 0));
                double sin = Math.Abs(rotationMatrix.At<double>(0, 1));
                int newWidth = (int)((template.Height * sin) + (template.Width * cos));
                int newHeight = (int)((template.Height * cos) + (template.Width * sin));

                // Adjust rotation matrix
                rotationMatrix.At<double>(0, 2) += (newWidth / 2.0) - center.X;
                rotationMatrix.At<double>(1, 2) += (newHeight / 2.0) - center.Y;

                bestRotatedTemplate = new Mat();
                Cv2.WarpAffine(template, bestRotatedTemplate, rotationMatrix,
                    new Size(newWidth, newHeight),
                    InterpolationFlags.Linear,
                    BorderTypes.Constant);

                rotationMatrix.Dispose();
            }

            // Calculate template dimensions at best scale
            int templateWidth = (int)(bestRotatedTemplate.Width * bestRotation.scale);
            int templateHeight = (int)(bestRotatedTemplate.Height * bestRotation.scale);

            // Calculate bounding box
            Rect rect = new Rect(
                bestRotation.location.X,
                bestRotation.location.Y,
                templateWidth,
                templateHeight);

            // Calculate center of detected object
            Point detectedCenter = new Point(
                bestRotation.location.X + templateWidth / 2,
                bestRotation.location.Y + templateHeight / 2);

            // Only the size was needed from the re-warped template.
            bestRotatedTemplate.Dispose();

            // ✅ CALCULATE PIXEL OFFSET
            int imageCenterX = photo.Width / 2;
            int imageCenterY = photo.Height / 2;
            // Positive X means the marker centre lies right of the image centre, and positive Y
            // means it lies below. Odd sizes round the image centre down; for example, a
            // 1001-px-wide photo centres at x=500.
            Vector pixelOffset = new Vector(
                detectedCenter.X - imageCenterX,
                detectedCenter.Y - imageCenterY);

            // Draw result
            Mat resultImage = photo.Clone();

            // Scalar colours are in BGR order: green from 0.8, yellow from 0.6, and orange below
            // that. Orange is only reachable when minConfidence is under 0.6.
            var color = bestRotation.confidence >= 0.8 ? new Scalar(0, 255, 0) :
                       bestRotation.confidence >= 0.6 ? new Scalar(0, 255, 255) :
                       new Scalar(0, 165, 255);

            Cv2.Rectangle(resultImage, rect, color, 4);

            // Detected center (red circle with white border)
            Cv2.Circle(resultImage, detectedCenter, 20, new Scalar(0, 0, 255), -1);
            // The larger white ring is drawn after the filled red disc (thickness −1), so it
            // outlines the disc.
            Cv2.Circle(resultImage, detectedCenter, 22, new Scalar(255, 255, 255), 3);

            // Crosshair on detected center
            int crossSize = 50;
            // Crosshair arms reach 50 px each way from the detected centre and may run past the
            // image edge, where OpenCV clips them.
            Cv2.Line(resultImage,
                new Point(detectedCenter.X - crossSize, detectedCenter.Y),
                new Point(detectedCenter.X + crossSize, detectedCenter.Y),
                new Scalar(0, 0, 255), 3);
            Cv2.Line(resultImage,
                new Point(detectedCenter.X, detectedCenter.Y - crossSize),
                new Point(detectedCenter.X, detectedCenter.Y + crossSize),
                new Scalar(0, 0, 255), 3);

            // Image center (blue circle with white border)
            Cv2.Circle(resultImage, new Point(imageCenterX, imageCenterY), 15, new Scalar(255, 0, 0), -1);
            Cv2.Circle(resultImage, new Point(imageCenterX, imageCenterY), 17, new Scalar(255, 255, 255), 3);

            // Offset vector
            Cv2.Line(resultImage, new Point(imageCenterX, imageCenterY), detectedCenter,
                new Scalar(255, 0, 255), 3, LineTypes.AntiAlias);

            // Add text
            int textY = 50;
            int lineSpacing = 50;

            // Text lines start 20 px from the left and 50 px apart, beginning at y=50, which is
            // the baseline of the first line.
            Cv2.PutText(resultImage, "ROTATION-ROBUST DETECTION",
                new Point(20, textY), HersheyFonts.HersheySimplex, 1.3, new Scalar(0, 255, 255), 4);
            textY += lineSpacing;

            Cv2.PutText(resultImage, $"Best rotation: {bestRotation.angle}°",
                new Point(20, textY), HersheyFonts.HersheySimplex, 1.2, new Scalar(255, 128, 0), 3);
            textY += lineSpacing;

            Cv2.PutText(resultImage, $"Confidence: {bestRotation.confidence:P1}",
                new Point(20, textY), HersheyFonts.HersheySimplex, 1.2, color, 3);
            textY += lineSpacing;

            Cv2.PutText(resultImage, $"Scale: {bestRotation.scale:F2}x",
                new Point(20, textY), HersheyFonts.HersheySimplex, 1.1, color, 2);
            textY += lineSpacing;

            Cv2.PutText(resultImage, $"Center: ({detectedCenter.X}, {detectedCenter.Y})",
                new Point(20, textY), HersheyFonts.HersheySimplex, 1.1, new Scalar(0, 0, 255), 2);
            textY += lineSpacing;

            Cv2.PutText(resultImage, $"Offset: ({pixelOffset.X:F1}, {pixelOffset.Y:F1}) px",
                new Point(20, textY), HersheyFonts.HersheySimplex, 1.1, new Scalar(255, 0, 255), 2);

            // Only the annotated copy is written; the source photo on disk is untouched.
            Cv2.ImWrite(outputPath, resultImage);
            Console.WriteLine($"✅ Detection successful! Result saved to: {outputPath}\n");
            Console.WriteLine($"   Rotation: {bestRotation.angle}°");
            Console.WriteLine($"   Center: ({detectedCenter.X}, {detectedCenter.Y})");
            Console.WriteLine($"   Offset: ({pixelOffset.X:F1}, {pixelOffset.Y:F1}) px\n");

            // Cleanup
            resultImage.Dispose();
            template.Dispose();
            photo.Dispose();
            photoGray.Dispose();

            // BoundingBox lists corners clockwise on screen from the top-left. OffsetInMicrometers
            // is not set, since this variant takes no display or device manager.
            return new DetectionResult
            {
                IsDetected = true,
                Method = $"Rotation-Robust ({bestRotation.angle}°)",
                Confidence = bestRotation.confidence,
                Location = bestRotation.location,
                Scale = bestRotation.scale,
                Center = detectedCenter,
                PixelOffset = pixelOffset,
                BoundingBox = new Point[]
                        {
                    new Point(rect.X, rect.Y),
                    new Point(rect.X + rect.Width, rect.Y),
                    new Point(rect.X + rect.Width, rect.Y + rect.Height),
                    new Point(rect.X, rect.Y + rect.Height)
                        }
            };
        }


        /// <summary>
        /// Captures an image from the camera and locates the largest dark area
        /// </summary>
        public static DetectionResult RunGreyscaleDetection4(
         InstrumentController.InstrumentController instrumentController,   // ← Direct controller
         DisplayManager displayManager,
         DeviceManager deviceManager,
         CancellationToken cancellationToken,
         double minConfidence = 0.6)
        {
            // Works on a live frame without any template. The target is taken to be the widest run
            // of near-black pixels found row by row whose centre column also stays dark for enough
            // rows. Confidence comes from the area found, not from a match score.
            Console.WriteLine("=== DARK AREA DETECTION (110+ horizontal, 70+ height) ===\n");

            // Checked before the capture, and again after it and after grayscale conversion, so
            // cancelling never starts the pixel scan.
            cancellationToken.ThrowIfCancellationRequested();

            // Capture image (direct from instrument controller)
            Console.WriteLine("Capturing image from camera...");
            // The out parameter carries the frame format and size that BinaryImageToMat needs. A
            // null frame or null settings aborts with an exception rather than a failed result.
            byte[]? imageData = instrumentController.GetNextBinaryImage(out Shared.ImageSettings? imageSettings, -1);

            if (imageData == null || imageSettings == null)
            {
                throw new ArgumentNullException("Failed to capture image.");
            }

            cancellationToken.ThrowIfCancellationRequested();

            // Convert to Mat
            Mat photo = BinaryImageToMat(imageData, imageSettings);
            // BinaryImageToMat already throws for unsupported pixel formats, so this only catches
            // a zero-sized frame.
            if (photo.Empty())
            {
                throw new ArgumentException("Binary image data is empty or invalid.");
            }

            // Convert to grayscale
            Mat photoGray = new Mat();
            // Three-channel frames are converted as BGR; single-channel frames are copied
            // unchanged.
            if (photo.Channels() > 1)
            {
                Cv2.CvtColor(photo, photoGray, ColorConversionCodes.BGR2GRAY);
            }
            else
            {
                photoGray = photo.Clone();
            }

            Console.WriteLine($"Photo: {photo.Width}x{photo.Height}");
            Console.WriteLine($"Searching for dark area (110+ horizontal, 70+ height)...\n");

            cancellationToken.ThrowIfCancellationRequested();

            // ============================================================
            // FIND DARK AREAS
            // ============================================================

            // Threshold: dark pixels are < 10
            const double darkThreshold = 10;
            // A pixel counts as dark below 10. A candidate must be at least 180 px wide in one row
            // and at least 180 px tall through its centre column.
            const int minWidth = 180;
            const int minHeight = 180;

            // −1 means no candidate has been found yet; the check after the scan relies on it.
            int bestCenterX = -1;
            int bestCenterY = -1;
            int bestWidth = 0;
            int bestHeight = 0;

            // Scan the image line by line to find horizontal dark segments
            for (int y = 0; y < photoGray.Height; y++)
            {
                // Find all horizontal dark segments in this row
                int segmentStart = 0;
                // Run state is reset for each row, so a run never continues from the end of one
                // row into the next.
                int segmentWidth = 0;
                bool inSegment = false;

                for (int x = 0; x < photoGray.Width; x++)
                {
                    // At<byte> matches the single-channel 8-bit photoGray built above.
                    byte pixelValue = photoGray.At<byte>(y, x);

                    if (pixelValue < darkThreshold)
                    {
                        // Dark pixel
                        if (!inSegment)
                        {
                            // Start new segment
                            segmentStart = x;
                            inSegment = true;
                        }
                        // Counts every dark pixel of the current run, including the first one.
                        segmentWidth++;
                    }
                    else
                    {
                        // Non-dark pixel
                        if (inSegment)
                        {
                            // End of segment - check if it's large enough
                            if (segmentWidth >= minWidth)
                            {
                                // Centre column of the run; for example, a run starting at x=300
                                // with width 200 gives 400.
                                int centerX = segmentStart + segmentWidth / 2;

                                // Now check vertical height at this center X
                                int verticalHeight = MeasureVerticalHeight(photoGray, centerX, y, (byte)darkThreshold);

                                // Both tests must pass: the row supplies the width, and the
                                // vertical run through centerX supplies the height.
                                if (verticalHeight >= minHeight)
                                {
                                    // Found a valid dark area!
                                    // Keep track of the largest one
                                    if (segmentWidth > bestWidth)
                                    {
                                        // Candidates are ranked only by width, and strictly, so a
                                        // later run of equal width never replaces an earlier one:
                                        // the topmost, then leftmost, widest run wins. Its scan
                                        // row, not the middle of its vertical run, becomes the
                                        // centre Y.
                                        bestWidth = segmentWidth;
                                        bestHeight = verticalHeight;
                                        bestCenterX = centerX;
                                        bestCenterY = y;
                                    }
                                }
                            }

                            // Reset after every run, long or short, so the next dark pixel starts
                            // a new run.
                            inSegment = false;
                            segmentWidth = 0;
                        }
                    }
                }

                // Check if segment reached end of row
                if (inSegment && segmentWidth >= minWidth)
                {
                    // A run that touches the right edge never meets a bright pixel, so it is
                    // evaluated here once the row ends.
                    int centerX = segmentStart + segmentWidth / 2;
                    int verticalHeight = MeasureVerticalHeight(photoGray, centerX, y, (byte)darkThreshold);

                    if (verticalHeight >= minHeight)
                    {
                        if (segmentWidth > bestWidth)
                        {
                            bestWidth = segmentWidth;
                            bestHeight = verticalHeight;
                            bestCenterX = centerX;
                            bestCenterY = y;
                        }
                    }
                }

                // Polled on rows 0, 100, 200 and so on, so a cancel takes effect within at most
                // 100 scanned rows.
                if (y % 100 == 0)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                }
            }

            // ============================================================
            // CHECK IF DETECTION SUCCESSFUL
            // ============================================================

            if (bestCenterX == -1)
            {
                // No candidate returns a failed result rather than throwing, and no image is
                // written.
                Console.WriteLine($"❌ DETECTION FAILED: No area with {minWidth}+ horizontal and {minHeight}+ vertical pixels found");
                photo.Dispose();
                photoGray.Dispose();
                return new DetectionResult { IsDetected = false, Method = "Dark Area Detection" };
            }

            Console.WriteLine($"✅ Found dark area: {bestWidth}x{bestHeight} pixels");
            Console.WriteLine($"   Center: ({bestCenterX}, {bestCenterY})\n");

            // ============================================================
            // CALCULATE PIXEL OFFSET
            // ============================================================

            int imageCenterX = photo.Width / 2;
            int imageCenterY = photo.Height / 2;

            // Worked chain with sample numbers: a 1000×800 photo with offset (100, −40) and
            // DigitalZoom 200 gives zoomFactor 2 and unzoomed (50, −20). Normalising gives (0.05,
            // 0.025), with the Y sign flipped so that up is positive. With a 2000×1600 video feed,
            // the sensor offset is (100, 40) px, which DisplayManager then converts to
            // micrometres. A zoom value of 0 would make every result infinite or NaN.
            Vector pixelOffset = new Vector(
                bestCenterX - imageCenterX,
                bestCenterY - imageCenterY);

            // Calculate zoom factor
            double zoomFactor = instrumentController.DigitalZoom.NumericalValue / 100.0;

            // Calculate camera pixels (before photo resizing)
            var unzoomedOffset = new Vector(
                pixelOffset.X / zoomFactor,
                pixelOffset.Y / zoomFactor
            );

            // Calculate normalized coordinates (-0.5 to +0.5)
            var normalized = new Vector(
                unzoomedOffset.X / photo.Width,
                -unzoomedOffset.Y / photo.Height
            );

            // Calculate sensor pixels
            var camPixelOffset = new Vector(
                normalized.X * deviceManager.VideoFeed.VideoPixelWidth,
                normalized.Y * deviceManager.VideoFeed.VideoPixelHeight
            );

            // Calculate physical offset
            var offsetInMicrometers = new Vector2D(
                displayManager.PxToWidth(camPixelOffset.X),
                displayManager.PxToHeight(camPixelOffset.Y)
            );

            Console.WriteLine($"   Pixel offset: ({pixelOffset.X:F1}, {pixelOffset.Y:F1})");
            Console.WriteLine($"   Physical offset: ({offsetInMicrometers.X:F1}, {offsetInMicrometers.Y:F1}) µm\n");

            // Save visualization
            try
            {
                // Drawing and saving sit in a try block, so any failure there is only logged and
                // the detection is still returned.
                Mat result = photo.Clone();

                // Draw detected center (red circle with white border)
                Cv2.Circle(result, new Point(bestCenterX, bestCenterY), 8,
                          new Scalar(0, 0, 255), -1, LineTypes.Link8, 0);
                Cv2.Circle(result, new Point(bestCenterX, bestCenterY), 10,
                          new Scalar(255, 255, 255), 2, LineTypes.Link8, 0);

                // Draw image center (blue circle with white border)
                Cv2.Circle(result, new Point(imageCenterX, imageCenterY), 8,
                          new Scalar(255, 0, 0), -1, LineTypes.Link8, 0);
                Cv2.Circle(result, new Point(imageCenterX, imageCenterY), 10,
                          new Scalar(255, 255, 255), 2, LineTypes.Link8, 0);

                // Draw offset vector
                Cv2.Line(result, new Point(imageCenterX, imageCenterY),
                        new Point(bestCenterX, bestCenterY),
                        new Scalar(255, 0, 255), 2, LineTypes.AntiAlias, 0);

                // Draw bounding box around dark area
                int halfWidth = bestWidth / 2;
                // The box is centred on the scan row that held the widest run, with the measured
                // height split evenly above and below that row.
                int halfHeight = bestHeight / 2;
                Cv2.Rectangle(result,
                    new Point(bestCenterX - halfWidth, bestCenterY - halfHeight),
                    new Point(bestCenterX + halfWidth, bestCenterY + halfHeight),
                    new Scalar(0, 255, 0), 3, LineTypes.Link8, 0);

                // Add text
                Cv2.PutText(result,
                    $"Dark Area Detection | {bestWidth}x{bestHeight} px",
                    new Point(20, 40), HersheyFonts.HersheySimplex, 1.0, new Scalar(0, 255, 0), 3);

                Cv2.PutText(result,
                    $"Center: ({bestCenterX}, {bestCenterY})",
                    new Point(20, 80), HersheyFonts.HersheySimplex, 1.0, new Scalar(0, 0, 255), 2);

                Cv2.PutText(result,
                    $"Offset: ({pixelOffset.X:F1}, {pixelOffset.Y:F1}) px",
                    new Point(20, 120), HersheyFonts.HersheySimplex, 1.0, new Scalar(255, 0, 255), 2);

                Cv2.PutText(result,
                    $"Physical: ({offsetInMicrometers.X:F1}, {offsetInMicrometers.Y:F1}) um",
                    new Point(20, 160), HersheyFonts.HersheySimplex, 1.0, new Scalar(255, 0, 255), 2);

                // Save to Documents folder
                DateTime today = DateTime.Now;
                // The timestamp has one-second resolution, so two detections in the same second
                // share a file name and the later one replaces the earlier.
                string timestampForFilename = today.ToString("yyyyMMdd_HHmmss");
                // Placed in a fixed subfolder of the user's Documents folder. CreateDirectory
                // below creates any missing levels and does nothing if they already exist.
                string outputPath = Path.Combine(
                    System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments),
                    "CAPA", "DetectionResults",
                    $"DarkArea_{timestampForFilename}.png");

                Directory.CreateDirectory(Path.GetDirectoryName(outputPath)!);
                Cv2.ImWrite(outputPath, result);
                Console.WriteLine($"📸 Visualization saved to: {outputPath}\n");

                result.Dispose();
            }
            catch (Exception ex)
            {
                // Only the message is logged; the returned detection is unaffected.
                logger.Warn($"Failed to save visualization: {ex.Message}");
            }

            photo.Dispose();
            photoGray.Dispose();

            // Confidence grows with area and is capped at 1: 180×180 = 32400 gives 0.81, and
            // anything of 40000 px² or more, such as 200×200, gives 1.0. Location equals the first
            // BoundingBox corner, the top-left of the box drawn above. Scale is fixed at 1 because
            // nothing is resized.
            return new DetectionResult
            {
                IsDetected = true,
                Method = "Dark Area Detection",
                Confidence = Math.Min(1.0, (bestWidth * bestHeight) / 40000.0), // Confidence based on area size
                Location = new Point(bestCenterX - bestWidth / 2, bestCenterY - bestHeight / 2),
                Scale = 1.0,
                Center = new Point(bestCenterX, bestCenterY),
                PixelOffset = pixelOffset,
                OffsetInMicrometers = offsetInMicrometers,
                BoundingBox = new Point[]
                {
            new Point(bestCenterX - bestWidth / 2, bestCenterY - bestHeight / 2),
            new Point(bestCenterX + bestWidth / 2, bestCenterY - bestHeight / 2),
            new Point(bestCenterX + bestWidth / 2, bestCenterY + bestHeight / 2),
            new Point(bestCenterX - bestWidth / 2, bestCenterY + bestHeight / 2)
                }
            };
        }

        /// <summary>
        /// Counts the unbroken run of pixels darker than threshold in column x through startY. It
        /// goes upward from startY inclusive, then downward from startY+1, stopping each way at the
        /// first pixel at or above threshold or at the image edge. For example, dark rows 90–110
        /// with startY 100 give 11 + 10 = 21. If the pixel at startY is not dark, the upward pass
        /// adds nothing but the downward pass still counts. A column outside the image yields 0.
        /// </summary>
        private static int MeasureVerticalHeight(Mat grayImage, int x, int startY, byte threshold)
        {
            int height = 0;

            // Measure upward
            for (int y = startY; y >= 0; y--)
            {
                // The loop limits already keep y in range, so this check only matters for x; an
                // out-of-range x makes both loops run without counting.
                if (x >= 0 && x < grayImage.Width && y >= 0 && y < grayImage.Height)
                {
                    byte pixelValue = grayImage.At<byte>(y, x);
                    if (pixelValue >= threshold)
                        break;
                    height++;
                }
            }

            // Measure downward
            for (int y = startY + 1; y < grayImage.Height; y++)
            {
                if (x >= 0 && x < grayImage.Width && y >= 0 && y < grayImage.Height)
                {
                    byte pixelValue = grayImage.At<byte>(y, x);
                    if (pixelValue >= threshold)
                        break;
                    height++;
                }
            }

            return height;
        }


        /// <summary>
        /// Captures an image from the camera and detects the marker at any of the four rotations
        /// </summary>
        public static DetectionResult RunGreyscaleDetection3(
                            InstrumentController.InstrumentController instrumentController,  // ← Direct controller
                            DisplayManager displayManager,
                            DeviceManager deviceManager,
                            CancellationToken cancellationToken,
                            double minConfidence = 0.8,
                            string templateMarker = "ReducedGrayscaleMarker.png")
        {
            // Camera form of the rotation search, followed by a refinement of the centre. After
            // the best rotation and scale are found, the four edge probes run from the matched
            // centre, and the midpoint of their hits replaces that centre. BoundingBox and
            // Location still come from the template match, while Center, PixelOffset and
            // OffsetInMicrometers use the refined centre. Unlike the file-based test, a failed
            // match writes no image.
            Console.WriteLine("=== ROTATION-ROBUST GRAYSCALE DETECTION ===\n");

            cancellationToken.ThrowIfCancellationRequested();

            // Capture image (direct from instrument controller)
            Console.WriteLine("Capturing image from camera...");
            byte[]? imageData = instrumentController.GetNextBinaryImage(out Shared.ImageSettings? imageSettings, -1);

            if (imageData == null || imageSettings == null)
            {
                throw new ArgumentNullException("Failed to capture image from camera.");
            }

            cancellationToken.ThrowIfCancellationRequested();

            // Load template
            Console.WriteLine($"Loading template: {templateMarker}");
            // The template comes from TemplateManager's embedded-template lookup rather than the
            // plain path used by the file-based test, and is read as single-channel 8-bit to match
            // photoGray.
            Mat template = Cv2.ImRead(Classes.TemplateManager.GetEmbeddedTemplatePath(templateMarker), ImreadModes.Grayscale);
            if (template.Empty())
            {
                throw new FileNotFoundException($"Template not found: {templateMarker}");
            }

            cancellationToken.ThrowIfCancellationRequested();

            // Convert binary image to grayscale
            Console.WriteLine("Converting binary image data to Mat...");
            Mat photo = BinaryImageToMat(imageData, imageSettings);
            if (photo.Empty())
            {
                throw new ArgumentException("Binary image data is empty or invalid.");
            }

            // Convert to grayscale
            Mat photoGray = new Mat();
            if (photo.Channels() > 1)
            {
                Cv2.CvtColor(photo, photoGray, ColorConversionCodes.BGR2GRAY);
            }
            else
            {
                photoGray = photo.Clone();
            }

            Console.WriteLine($"Template: {template.Width}x{template.Height}");
            Console.WriteLine($"Photo: {photo.Width}x{photo.Height}\n");

            cancellationToken.ThrowIfCancellationRequested();

            // ============================================================
            // FIND BEST ROTATION
            // ============================================================

            Console.WriteLine("Testing all rotations for marker orientation...");

            // The same four right-angle rotations as the file-based test, warped the same way so
            // scores compare like for like.
            double[] rotations = { 0, 90, 180, 270 };
            var rotationResults = new List<(double angle, double confidence, Point location, double scale)>();

            foreach (double rotation in rotations)
            {
                Console.WriteLine($"  Testing {rotation}°...");

                // Rotate template
                Mat rotatedTemplate;
                if (rotation == 0)
                {
                    rotatedTemplate = template.Clone();
                }
                else
                {
                    // Get rotation matrix
                    Point2f center1 = new Point2f(template.Width / 2.0f, template.Height / 2.0f);
                    Mat rotationMatrix = Cv2.GetRotationMatrix2D(center1, rotation, 1.0);

                    // Calculate new bounding box
                    double cos = Math.Abs(rotationMatrix.At<double>(0, 0));
                    double sin = Math.Abs(rotationMatrix.At<double>(0, 1));
                    int newWidth = (int)((template.Height * sin) + (template.Width * cos));
                    int newHeight = (int)((template.Height * cos) + (template.Width * sin));

                    // Adjust rotation matrix
                    rotationMatrix.At<double>(0, 2) += (newWidth / 2.0) - center1.X;
                    rotationMatrix.At<double>(1, 2) += (newHeight / 2.0) - center1.Y;

                    rotatedTemplate = new Mat();
                    Cv2.WarpAffine(template, rotatedTemplate, rotationMatrix,
                        new Size(newWidth, newHeight),
                        InterpolationFlags.Linear,
                        BorderTypes.Constant);

                    rotationMatrix.Dispose();
                }

                // Test this rotation
                var result = TemplateMatchAtMultipleScales(rotatedTemplate, photoGray, 0.8, 1.2, 0.05);
                rotationResults.Add((rotation, result.confidence, result.location, result.scale));

                Console.WriteLine($"     → Confidence: {result.confidence:F3}");

                rotatedTemplate.Dispose();

                // Checked after each rotation, so a cancel waits for at most one multi-scale pass.
                cancellationToken.ThrowIfCancellationRequested();
            }

            Console.WriteLine();

            // Pick best rotation
            var bestRotation = rotationResults.OrderByDescending(r => r.confidence).First();
            Console.WriteLine($"🏆 BEST ROTATION: {bestRotation.angle}° (confidence: {bestRotation.confidence:F3})\n");

            cancellationToken.ThrowIfCancellationRequested();

            // Check if confidence is too low
            if (bestRotation.confidence < minConfidence)
            {
                Console.WriteLine($"❌ DETECTION FAILED: Best confidence {bestRotation.confidence:F3} < {minConfidence:F3}");

                template.Dispose();
                photo.Dispose();
                photoGray.Dispose();

                // Method is left null on this failure; only the dark-area path names itself when
                // it fails.
                return new DetectionResult { IsDetected = false };
            }

            // Get the best rotated template for visualization
            Mat bestRotatedTemplate;
            // Each trial template was disposed in the loop, so the winning rotation is warped
            // again only to recover its size.
            if (bestRotation.angle == 0)
            {
                bestRotatedTemplate = template.Clone();
            }
            else
            {
                // Get rotation matrix
                Point2f center2 = new Point2f(template.Width / 2.0f, template.Height / 2.0f);
                Mat rotationMatrix = Cv2.GetRotationMatrix2D(center2, bestRotation.angle, 1.0);

                // Calculate new bounding box
                double cos = Math.Abs(rotationMatrix.At<double>(0, 0));
                double sin = Math.Abs(rotationMatrix.At<double>(0, 1));
                int newWidth = (int)((template.Height * sin) + (template.Width * cos));
                int newHeight = (int)((template.Height * cos) + (template.Width * sin));

                // Adjust rotation matrix
                rotationMatrix.At<double>(0, 2) += (newWidth / 2.0) - center2.X;
                rotationMatrix.At<double>(1, 2) += (newHeight / 2.0) - center2.Y;

                bestRotatedTemplate = new Mat();
                Cv2.WarpAffine(template, bestRotatedTemplate, rotationMatrix,
                    new Size(newWidth, newHeight),
                    InterpolationFlags.Linear,
                    BorderTypes.Constant);

                rotationMatrix.Dispose();
            }

            // Calculate template dimensions at best scale
            int templateWidth = (int)(bestRotatedTemplate.Width * bestRotation.scale);
            int templateHeight = (int)(bestRotatedTemplate.Height * bestRotation.scale);

            // Calculate bounding box
            Rect rect = new Rect(
                bestRotation.location.X,
                bestRotation.location.Y,
                templateWidth,
                templateHeight);

            // Calculate center of detected object
            Point detectedCenter = new Point(
                bestRotation.location.X + templateWidth / 2,
                bestRotation.location.Y + templateHeight / 2);

            // From here on the match contributes only detectedCenter and the box; the probes below
            // work on photoGray.
            bestRotatedTemplate.Dispose();

            // ============================================================
            // RUN THICKNESS DETECTION TO GET 4 MAIN CANDIDATES
            // ============================================================

            Console.WriteLine($"Running adaptive thickness detection from center...");

            // The probes run 225 px along each direction and treat a grey-level jump of more than
            // 170 from the centre pixel as an edge.
            int initialLineLength = 225;
            double initialThreshold = 170.0;

            // Runs on photoGray, whose value at detectedCenter becomes the reference for all four
            // probes.
            var thicknessResult = DetectEdgeThickness(photoGray, detectedCenter, initialLineLength, initialThreshold);

            Console.WriteLine($"   → Right line thickness: {thicknessResult.RightThickness} px");
            Console.WriteLine($"   → Left line thickness: {thicknessResult.LeftThickness} px");
            Console.WriteLine($"   → Down line thickness: {thicknessResult.DownThickness} px");
            Console.WriteLine($"   → Up line thickness: {thicknessResult.UpThickness} px\n");

            cancellationToken.ThrowIfCancellationRequested();

            // Maps each probe's EdgeSide to +1, −1 or 0. A 0 (no edge, or a start outside the
            // image) leaves that probe's candidate on the matched centre.
            int rightSign = thicknessResult.RightEdgeSide == EdgeSide.PositiveOffset ? 1 :
                           thicknessResult.RightEdgeSide == EdgeSide.NegativeOffset ? -1 : 0;

            int leftSign = thicknessResult.LeftEdgeSide == EdgeSide.PositiveOffset ? 1 :
                          thicknessResult.LeftEdgeSide == EdgeSide.NegativeOffset ? -1 : 0;

            int downSign = thicknessResult.DownEdgeSide == EdgeSide.PositiveOffset ? 1 :
                          thicknessResult.DownEdgeSide == EdgeSide.NegativeOffset ? -1 : 0;

            int upSign = thicknessResult.UpEdgeSide == EdgeSide.PositiveOffset ? 1 :
                        thicknessResult.UpEdgeSide == EdgeSide.NegativeOffset ? -1 : 0;

            // Calculate candidate edge points from the line thicknesses
            Point candidate1 = new Point(
                detectedCenter.X,
                detectedCenter.Y + thicknessResult.RightThickness * rightSign
            );

            // Right and left probes move their candidates vertically, and down and up probes move
            // theirs horizontally, because each reports a distance across its probe axis. Right's
            // positive side is +Y and down's is +X, so those signs apply directly. Left's positive
            // side is −Y and up's is −X, so those signs are negated to land in image coordinates.
            Point candidate2 = new Point(
                detectedCenter.X,
                detectedCenter.Y + thicknessResult.LeftThickness * -leftSign
            );

            Point candidate3 = new Point(
                detectedCenter.X + thicknessResult.DownThickness * downSign,
                detectedCenter.Y
            );

            Point candidate4 = new Point(
                detectedCenter.X + thicknessResult.UpThickness * -upSign,
                detectedCenter.Y
            );

            // Calculate center as the midpoint between the candidates
            Point newDetectedCenter = new Point(
                ((candidate4.X - candidate3.X)) / 2 + candidate3.X,
                ((candidate2.Y - candidate1.Y)) / 2 + candidate1.Y
            );

            // Calculate center of IMAGE
            int imageCenterX = photo.Width / 2;
            // The refined centre above takes X halfway between candidates 3 and 4 and Y halfway
            // between candidates 1 and 2, with integer division truncating toward zero. For
            // example, with matched centre (500, 400): a right edge at 4 px PositiveOffset puts
            // candidate1.Y at 404, and a left edge at 6 px PositiveOffset puts candidate2.Y at
            // 394. Y then becomes (394−404)/2+404 = 399, and with both down and up signs 0, X
            // stays 500.
            int imageCenterY = photo.Height / 2;

            // Calculate OFFSET from detected center to IMAGE center (in PIXELS)
            Vector pixelOffset = new Vector(
                newDetectedCenter.X - imageCenterX,
                newDetectedCenter.Y - imageCenterY);

            // Uses the same conversion as the dark-area method, with the zoom division folded into
            // the normalisation. Y is negated, so a centre above the image middle gives a positive
            // value.
            cancellationToken.ThrowIfCancellationRequested();

            // ============================================================
            // CONVERT IMAGE PIXELS TO CAMERA SENSOR PIXELS
            // ============================================================

            // Step 1: Account for digital zoom
            double zoomFactor = instrumentController.DigitalZoom.NumericalValue / 100.0;

            // Step 2: Calculate normalized coordinates (-0.5 to +0.5)
            var normalized = new Vector(
                (pixelOffset.X / zoomFactor) / photo.Width,
                -(pixelOffset.Y / zoomFactor) / photo.Height
            );

            // Step 3: Calculate sensor pixels
            var camPixelOffset = new Vector(
                normalized.X * deviceManager.VideoFeed.VideoPixelWidth,
                normalized.Y * deviceManager.VideoFeed.VideoPixelHeight
            );

            // Step 4: Calculate physical offset
            var offsetInMicrometers = new Vector2D(
                displayManager.PxToWidth(camPixelOffset.X),
                displayManager.PxToHeight(camPixelOffset.Y)
            );

            Console.WriteLine($"✅ ROTATION-ROBUST detection successful!\n");
            Console.WriteLine($"   Detected rotation: {bestRotation.angle}°");
            Console.WriteLine($"   Template center: ({detectedCenter.X}, {detectedCenter.Y})");
            Console.WriteLine($"   Calculated center: ({newDetectedCenter.X}, {newDetectedCenter.Y})");
            Console.WriteLine($"   Pixel offset: ({pixelOffset.X:F1}, {pixelOffset.Y:F1})\n");

            // Cleanup
            template.Dispose();
            photo.Dispose();
            photoGray.Dispose();

            // Location is the top-left of the template match, not derived from the refined Center,
            // so the two may disagree by the probes' shift.
            return new DetectionResult
            {
                IsDetected = true,
                Method = $"Rotation-Robust Detection ({bestRotation.angle}°)",
                Confidence = bestRotation.confidence,
                Location = bestRotation.location,
                Scale = bestRotation.scale,
                Center = newDetectedCenter,
                PixelOffset = pixelOffset,
                OffsetInMicrometers = offsetInMicrometers,
                BoundingBox = new Point[]
                {
                    new Point(rect.X, rect.Y),
                    new Point(rect.X + rect.Width, rect.Y),
                    new Point(rect.X + rect.Width, rect.Y + rect.Height),
                    new Point(rect.X, rect.Y + rect.Height)
                }
            };
        }

        /// <summary>
        /// Multi-method detection
        /// Tests several preprocessing methods and picks the best match
        /// </summary>
        public static DetectionResult RunRobustDetection(
            string templatePath,
            string photoPath,
            string outputPath,
            double minConfidence = 0.5)
        {
            // Takes the template path directly and never rotates the template. Five preprocessing
            // schemes are each applied identically to template and photo and matched over 0.8–1.2×
            // scale. The highest raw score across all schemes wins, with ties going to the earlier
            // scheme.
            Console.WriteLine("=== ROBUST MULTI-METHOD DETECTION ===\n");

            // Ensure output path is PNG
            if (!outputPath.EndsWith(".png", StringComparison.OrdinalIgnoreCase))
            {
                outputPath = Path.ChangeExtension(outputPath, ".png");
            }

            string? outputDir = Path.GetDirectoryName(outputPath);
            if (!string.IsNullOrEmpty(outputDir))
            {
                Directory.CreateDirectory(outputDir);
            }

            // Load images
            Console.WriteLine($"Loading template: {templatePath}");
            Mat template = Cv2.ImRead(templatePath, ImreadModes.Grayscale);
            if (template.Empty())
            {
                throw new FileNotFoundException($"Template not found: {templatePath}");
            }

            Console.WriteLine($"Loading photo: {photoPath}");
            Mat photo = Cv2.ImRead(photoPath, ImreadModes.Color);
            if (photo.Empty())
            {
                throw new FileNotFoundException($"Photo not found: {photoPath}");
            }

            Mat photoGray = new Mat();
            // ImreadModes.Color always yields three BGR channels, so no channel check is needed
            // here.
            Cv2.CvtColor(photo, photoGray, ColorConversionCodes.BGR2GRAY);

            Console.WriteLine($"Template: {template.Width}x{template.Height}");
            Console.WriteLine($"Photo: {photo.Width}x{photo.Height}\n");

            // Try multiple preprocessing methods
            var methods = new List<(string name, double confidence, Point location, double scale)>();

            // Method 1: Grayscale (baseline)
            Console.WriteLine("Method 1: Grayscale template matching...");
            var grayResult = TemplateMatchAtMultipleScales(template, photoGray, 0.8, 1.2, 0.05);
            methods.Add(("Grayscale", grayResult.confidence, grayResult.location, grayResult.scale));
            Console.WriteLine($"   → Confidence: {grayResult.confidence:F3}\n");

            // Method 2: Histogram Equalization (handles varying lighting)
            Console.WriteLine("Method 2: Histogram equalized matching...");
            Mat templateEq = new Mat();
            Mat photoEq = new Mat();
            // EqualizeHist needs 8-bit single-channel input, which both the grayscale template and
            // photoGray are.
            Cv2.EqualizeHist(template, templateEq);
            Cv2.EqualizeHist(photoGray, photoEq);
            var eqResult = TemplateMatchAtMultipleScales(templateEq, photoEq, 0.8, 1.2, 0.05);
            methods.Add(("Equalized", eqResult.confidence, eqResult.location, eqResult.scale));
            Console.WriteLine($"   → Confidence: {eqResult.confidence:F3}\n");
            templateEq.Dispose();
            photoEq.Dispose();

            // Method 3: Edge Detection High Threshold (for high contrast edges)
            Console.WriteLine("Method 3: Edge detection (Canny 50/150)...");
            Mat templateEdges1 = new Mat();
            Mat photoEdges1 = new Mat();
            // Canny keeps edges with a gradient above 150 and extends them through pixels above
            // 50. Matching then compares 0/255 edge maps rather than grey levels.
            Cv2.Canny(template, templateEdges1, 50, 150);
            Cv2.Canny(photoGray, photoEdges1, 50, 150);
            var edges1Result = TemplateMatchAtMultipleScales(templateEdges1, photoEdges1, 0.8, 1.2, 0.05);
            methods.Add(("Edges_50_150", edges1Result.confidence, edges1Result.location, edges1Result.scale));
            Console.WriteLine($"   → Confidence: {edges1Result.confidence:F3}\n");
            templateEdges1.Dispose();
            photoEdges1.Dispose();

            // Method 4: Edge Detection Low Threshold (for low contrast/faint edges)
            Console.WriteLine("Method 4: Edge detection (Canny 30/100)...");
            Mat templateEdges2 = new Mat();
            Mat photoEdges2 = new Mat();
            // The lower 30/100 pair keeps weaker gradients, so more and fainter edges reach the
            // matcher than in the previous scheme.
            Cv2.Canny(template, templateEdges2, 30, 100);
            Cv2.Canny(photoGray, photoEdges2, 30, 100);
            var edges2Result = TemplateMatchAtMultipleScales(templateEdges2, photoEdges2, 0.8, 1.2, 0.05);
            methods.Add(("Edges_30_100", edges2Result.confidence, edges2Result.location, edges2Result.scale));
            Console.WriteLine($"   → Confidence: {edges2Result.confidence:F3}\n");
            templateEdges2.Dispose();
            photoEdges2.Dispose();

            // Method 5: Adaptive Threshold (handles shadows/uneven lighting)
            Console.WriteLine("Method 5: Adaptive threshold matching...");
            Mat templateAdapt = new Mat();
            Mat photoAdapt = new Mat();
            // Each pixel becomes 255 when it exceeds the Gaussian-weighted mean of its 11×11
            // neighbourhood minus 2, and 0 otherwise.
            Cv2.AdaptiveThreshold(template, templateAdapt, 255, AdaptiveThresholdTypes.GaussianC,
                ThresholdTypes.Binary, 11, 2);
            Cv2.AdaptiveThreshold(photoGray, photoAdapt, 255, AdaptiveThresholdTypes.GaussianC,
                ThresholdTypes.Binary, 11, 2);
            var adaptResult = TemplateMatchAtMultipleScales(templateAdapt, photoAdapt, 0.8, 1.2, 0.05);
            methods.Add(("Adaptive", adaptResult.confidence, adaptResult.location, adaptResult.scale));
            Console.WriteLine($"   → Confidence: {adaptResult.confidence:F3}\n");
            templateAdapt.Dispose();
            photoAdapt.Dispose();

            // Pick best method
            var bestMethod = methods.OrderByDescending(m => m.confidence).First();

            Console.WriteLine($"═══════════════════════════════════");
            Console.WriteLine($"🏆 BEST METHOD: {bestMethod.name}");
            Console.WriteLine($"   Confidence: {bestMethod.confidence:F3} ({bestMethod.confidence:P1})");
            Console.WriteLine($"   Scale: {bestMethod.scale:F2}x");
            Console.WriteLine($"   Location: ({bestMethod.location.X}, {bestMethod.location.Y})");
            Console.WriteLine($"═══════════════════════════════════\n");

            // Show all results
            Console.WriteLine($"📊 All methods ranked:");
            foreach (var m in methods.OrderByDescending(m => m.confidence))
            {
                // The pass/fail mark is only for the console listing; the decision below uses the
                // best score alone.
                string status = m.confidence >= minConfidence ? "✅" : "❌";
                Console.WriteLine($"   {status} {m.name,-20} : {m.confidence:F3}");
            }
            Console.WriteLine();

            // Check if confidence is too low
            if (bestMethod.confidence < minConfidence)
            {
                Console.WriteLine($"❌ ALL METHODS FAILED: Best confidence {bestMethod.confidence:F3} < {minConfidence:F3}");
                // As in the file-based rotation test, the failure image replaces any earlier
                // result at outputPath.
                SaveFailedDetection(photo, outputPath);
                template.Dispose();
                photo.Dispose();
                photoGray.Dispose();
                return new DetectionResult { IsDetected = false };
            }

            // Draw result with best method
            Mat result = photo.Clone();

            // The template is not rotated, so its original size times the winning scale gives the
            // box. Canny, EqualizeHist and AdaptiveThreshold keep image size, so this holds for
            // every scheme.
            int templateWidth = (int)(template.Width * bestMethod.scale);
            int templateHeight = (int)(template.Height * bestMethod.scale);

            Rect rect = new Rect(
                bestMethod.location.X,
                bestMethod.location.Y,
                templateWidth,
                templateHeight);

            Point center0 = new Point(
                bestMethod.location.X + templateWidth / 2,
                bestMethod.location.Y + templateHeight / 2);

            // The same BGR colour bands as the rotation test: green from 0.8, yellow from 0.6, and
            // orange below.
            var color = bestMethod.confidence >= 0.8 ? new Scalar(0, 255, 0) :
                       bestMethod.confidence >= 0.6 ? new Scalar(0, 255, 255) :
                       new Scalar(0, 165, 255);

            Cv2.Rectangle(result, rect, color, 4);
            Cv2.Circle(result, center0, 15, new Scalar(0, 0, 255), -1);

            Cv2.PutText(result,
                $"Method: {bestMethod.name}",
                new Point(20, 50), HersheyFonts.HersheySimplex, 1.2, color, 2);

            Cv2.PutText(result,
                $"Confidence: {bestMethod.confidence:P1}",
                new Point(20, 90), HersheyFonts.HersheySimplex, 1.2, color, 2);

            Cv2.PutText(result,
                $"Scale: {bestMethod.scale:F2}x",
                new Point(20, 130), HersheyFonts.HersheySimplex, 1.0, color, 2);

            Cv2.ImWrite(outputPath, result);
            Console.WriteLine($"✅ Result saved to: {outputPath}\n");

            result.Dispose();
            template.Dispose();
            photo.Dispose();
            photoGray.Dispose();

            // PixelOffset and OffsetInMicrometers stay at their defaults; only the score, box,
            // scale and centre are reported.
            return new DetectionResult
            {
                IsDetected = true,
                Method = bestMethod.name,
                Confidence = bestMethod.confidence,
                Location = bestMethod.location,
                Scale = bestMethod.scale,
                BoundingBox = new Point[]
                {
                    new Point(rect.X, rect.Y),
                    new Point(rect.X + rect.Width, rect.Y),
                    new Point(rect.X + rect.Width, rect.Y + rect.Height),
                    new Point(rect.X, rect.Y + rect.Height)
                },
                Center = center0
            };
        }

        /// <summary>
        /// Matches the template at several scales and returns the best match
        /// </summary>
        private static (double confidence, Point location, double scale) TemplateMatchAtMultipleScales(
            Mat template,
            Mat photo,
            double scaleMin = 0.8,
            double scaleMax = 1.2,
            double scaleStep = 0.05)
        {
            // CCoeffNormed scores lie between −1 and 1, so any score above −1 replaces this start
            // value. If none does, the caller gets location (0,0) at scale 1.0 with confidence −1.
            double bestConfidence = -1;
            Point bestLocation = new Point();
            double bestScale = 1.0;

            // Test scales
            for (double scale = scaleMin; scale <= scaleMax; scale += scaleStep)
            {
                // scale grows by repeated addition, so it carries small floating-point error. The
                // resized size is truncated with (int); for example, a 100-px side at 0.9 becomes
                // 90.
                Mat scaledTemplate = new Mat();
                Cv2.Resize(template, scaledTemplate,
                    new Size((int)(template.Width * scale), (int)(template.Height * scale)),
                    0, 0, InterpolationFlags.Linear);

                Mat result = new Mat();
                // The score map holds one entry per top-left position, (W−w+1)×(H−h+1) of them.
                // OpenCV rejects a template larger than the photo, so a template that outgrows the
                // photo at a high scale makes this call throw.
                Cv2.MatchTemplate(photo, scaledTemplate, result, TemplateMatchModes.CCoeffNormed);
                // maxLoc is the top-left corner of the best placement of scaledTemplate within
                // photo.
                Cv2.MinMaxLoc(result, out _, out double maxVal, out _, out Point maxLoc);

                // The comparison is strict, so on equal scores the smaller, earlier scale is kept.
                if (maxVal > bestConfidence)
                {
                    bestConfidence = maxVal;
                    bestLocation = maxLoc;
                    bestScale = scale;
                }

                scaledTemplate.Dispose();
                result.Dispose();
            }

            return (bestConfidence, bestLocation, bestScale);
        }



        /// <summary>
        /// Writes a copy of the colour photo, stamped with a red message near its top-left, to
        /// outputPath. The caller's photo is left unchanged and still belongs to the caller for
        /// disposal.
        /// </summary>
        private static void SaveFailedDetection(Mat photo, string outputPath)
        {
            Mat result = photo.Clone();
            Cv2.PutText(result, "OBJECT NOT DETECTED",
                new Point(50, 100), HersheyFonts.HersheySimplex, 2.0, new Scalar(0, 0, 255), 4);
            Cv2.ImWrite(outputPath, result);
            Console.WriteLine($"Detection failed. Result saved to: {outputPath}");
            result.Dispose();
        }

        /// <summary>
        /// Builds a new Mat from a raw camera frame by copying its bytes. The frame must consist of
        /// tightly packed rows of PixelWidth × channels bytes, top row first.
        /// </summary>
        private static Mat BinaryImageToMat(byte[] imageData, Shared.ImageSettings settings)
        {
            if (imageData == null || settings == null)
            {
                throw new ArgumentNullException("imageData and settings must not be null.");
            }

            MatType matType;
            // 8 bits per pixel give one channel and 24 give three; 16 or 32 give 2 or 4 channels,
            // which are rejected.
            int channels = settings.Format.BitsPerPixel / 8;
            if (channels == 1)
            {
                matType = MatType.CV_8UC1;
            }
            else if (channels == 3)
            {
                // Three-channel frames are passed on as they are; the callers convert them to gray
                // with BGR2GRAY.
                matType = MatType.CV_8UC3;
            }
            else
            {
                throw new NotSupportedException($"Unsupported channel count: {channels}");
            }

            // Mat takes rows first, so height comes before width.
            Mat mat = new Mat(settings.PixelHeight, settings.PixelWidth, matType);
            // Copies imageData.Length bytes into the Mat's own buffer, so the returned Mat keeps
            // no reference to imageData.
            Marshal.Copy(imageData, 0, mat.Data, imageData.Length);
            return mat;
        }

        /// <summary>
        /// Returned by every public method. A failure sets IsDetected to false and leaves the other
        /// members at their defaults, with Method set only by the dark-area path.
        /// </summary>
        public class DetectionResult
        {
            public bool IsDetected { get; set; }
            public string? Method { get; set; }
            /// <summary>
            /// Normalised correlation score for the template methods; for the dark-area method, an
            /// area-based value capped at 1.
            /// </summary>
            public double Confidence { get; set; }
            /// <summary>
            /// Top-left corner of the found region in image pixels.
            /// </summary>
            public Point Location { get; set; }
            public Point Center { get; set; }
            /// <summary>
            /// Template scale that matched best, between 0.8 and 1.2; always 1.0 for the dark-area
            /// method.
            /// </summary>
            public double Scale { get; set; }
            /// <summary>
            /// Four corners in the order top-left, top-right, bottom-right, bottom-left.
            /// </summary>
            public Point[]? BoundingBox { get; set; }
            /// <summary>
            /// Reported centre minus image centre in image pixels, +X right and +Y down.
            /// </summary>
            public Vector PixelOffset { get; set; }
            /// <summary>
            /// Set only by the two camera-based methods, where Y has been flipped so that up is
            /// positive.
            /// </summary>
            public Vector2D OffsetInMicrometers { get; set; }
        }

        /// <summary>
        /// One distance and one side per probe direction, as produced by DetectEdgeThickness.
        /// </summary>
        private class ThicknessDetectionResult
        {
            /// <summary>
            /// Distance across the probe axis to the first differing pixel. A value of 1 also
            /// covers an edge on the axis or a start outside the image, and 151 means no edge was
            /// found.
            /// </summary>
            public int RightThickness { get; set; }
            public EdgeSide RightEdgeSide { get; set; }
            public int LeftThickness { get; set; }
            public EdgeSide LeftEdgeSide { get; set; }
            public int DownThickness { get; set; }
            public EdgeSide DownEdgeSide { get; set; }
            public int UpThickness { get; set; }
            public EdgeSide UpEdgeSide { get; set; }
        }

        private class LineThicknessResult
        {
            /// <summary>
            /// Raw widest edge-free band width from GrowLineThicknessUntilEdge, before
            /// DetectEdgeThickness halves it.
            /// </summary>
            public int Thickness { get; set; }
            public EdgeSide EdgeSide { get; set; }
        }


        /// <summary>
        /// Which of the two parallel lines met the edge. Its side in the image depends on the probe
        /// direction, as set by the component swap in GrowLineThicknessUntilEdge.
        /// </summary>
        private enum EdgeSide
        {
            /// <summary>
            /// No edge within the sweep, or a start point outside the image.
            /// </summary>
            None,
            PositiveOffset,
            NegativeOffset
        }
        #endregion
    }
}
