using OpenCvSharp;
using System;

namespace Telvanex.Classes
{
	public class CenterProbeClass
	{
		/// <summary>
		/// Returns a copy of the input with markings drawn on it; the input itself is not drawn on.
		/// The input must be a 3-channel BGR image, as required by the grayscale conversion.
		/// </summary>
		public Mat CenteProbePosition(Mat input, int minConsecutive = 50, byte darkThreshold = 60)
		{
			int height = input.Rows;
			int width = input.Cols;

			// Define ROI bounds: from width/3 to (2*width)/3, and (height/3) to (2*height)/3
			int xStart = width / 3;
			int xEnd = width - width / 3;
			int yStart = height / 3;
			int yEnd = 2 * height / 3;

			// Convert to grayscale
			Mat gray = new Mat();
			Cv2.CvtColor(input, gray, ColorConversionCodes.BGR2GRAY);

			// Clone input to draw detections
			Mat output = input.Clone();

			bool found = false;

			void ScanRow(int y)
			{
				int consecutive = 0;
				int startX = -1;

				for (int x = xStart; x < xEnd; x++)
				{
					byte pixel = gray.At<byte>(y, x);
					if (pixel <= darkThreshold)
					{
						if (consecutive == 0)
							startX = x;
						consecutive++;
					}
					else
					{
						// Dark runs of 250 pixels or more are ignored here. A run that lasts to
						// the right edge of the region is never ended by a bright pixel, so it is
						// never evaluated.
						if (consecutive >= minConsecutive && consecutive < 250)
						{
							found = true;

							// Draw red horizontal line
							Cv2.Line(output, new Point(startX, y), new Point(startX + consecutive - 1, y), Scalar.Red, 2);

							// Upward rays from wider area under the line
							int highestRayY = int.MaxValue;
							for (int x2 = startX; x2 < startX + consecutive; x2++)
							{
								for (int rayY = y - 1; rayY >= yStart; rayY--)
								{
									byte val = gray.At<byte>(rayY, x2);
									if (val <= darkThreshold)
									{
										// Draw red upward ray
										output.Set(rayY, x2, new Vec3b(0, 0, 255));
										if (rayY < highestRayY)
											highestRayY = rayY;
									}
									else
									{
										break;
									}
								}
							}

							int cx = startX + (consecutive / 2);
							int cy = y + (highestRayY - y) / 2;
							// If no upward ray found a dark pixel, highestRayY stays at
							// int.MaxValue, so cy and the cross size come from that value.
							int crossSize = Math.Max(10, Math.Min((highestRayY - yStart) / 4, ((startX + consecutive) - startX) / 4)); // Prevent zero size

							Cv2.Line(output, new Point(cx - crossSize, cy), new Point(cx + crossSize, cy), new Scalar(0, 255, 0), 2);
							Cv2.Line(output, new Point(cx, cy - crossSize), new Point(cx, cy + crossSize), new Scalar(0, 255, 0), 2);

						}

						// Reset
						consecutive = 0;
						startX = -1;
					}
				}
			}

			int firstScanY = yStart + (yEnd - yStart) / 2;
			// The second row is scanned only if the middle row found nothing. It sits three
			// quarters of the way down the region; for a 480-row image that is row 160 + 40 = 200
			// before offset, that is y = 240 versus 280.
			int secondScanY = yStart + ((yEnd - yStart) * 3 / 4);

			ScanRow(firstScanY);// First scan
			if (!found)
			{
				ScanRow(secondScanY);//Second scan
			}


			// Draw final ROI rectangle
			Cv2.Rectangle(output, new Rect(xStart, yStart, xEnd - xStart, yEnd - yStart), Scalar.Blue,1);

			return output;
		}

		public Tuple<int, int, bool> FindCenteProbePosition(Mat input, int minConsecutive = 50, byte darkThreshold = 60)
		{
			int height = input.Rows;
			int width = input.Cols;

			// Define ROI bounds: from width/3 to (2*width)/3, and height/3 - height/10 to 2*height/3 + height/10
			int xStart = width / 3;
			int xEnd = width - width / 3;
			// The vertical region is widened by a tenth of the height on each side. For 480 rows
			// it runs from 112 to 368.
			int yStart = height / 3-height / 10;
			int yEnd = (2 * height / 3)+height / 10;

			int centerX=0, centerY = 0;

			// Convert to grayscale; a one-channel frame is gray already.
			Mat gray = new Mat();
			if (input.Channels() > 1)
				Cv2.CvtColor(input, gray, ColorConversionCodes.BGR2GRAY);
			else
				input.CopyTo(gray);

			bool found = false;

			void ScanRow(int y)
			{
				int consecutive = 0;
				int startX = -1;

				for (int x = xStart; x <= xEnd; x++)
				{
					byte pixel = x < xEnd ? gray.At<byte>(y, x) : (byte)0;
					// A run stops growing at 250, so a long dark band is split into 250-pixel
					// pieces. A 250-pixel piece still counts, because the test below uses <= 250.
					if (x < xEnd && pixel <= darkThreshold && consecutive<250)
					{
						if (consecutive == 0)
							startX = x;
						consecutive++;
					}
					else
					{
						if (consecutive >= minConsecutive && consecutive <= 250)
						{
							found = true;

							// Calculate the center of the detected dark line
							centerX = startX + (consecutive / 2);

							// Cast a ray upward from the horizontal line's center
							int rayLength = 0;
							if (centerX >= 0 && centerX < width)
							{
								for (int rayY = y; rayY > yStart; rayY--)
								{
									if (gray.At<byte>(rayY, centerX) > darkThreshold)
										break;

									rayLength++;
								}
							}

							// If ray was cast, set centerY just below the top of the ray
							if (rayLength > 1)
							{
								// The centre is placed 20 pixels below the top of the dark ray. If
								// the ray is 1 pixel or shorter, the scan row itself is used.
								centerY = y - rayLength + 20;
							}
							else
							{
								centerY = y; // fallback
							}
						}

						// Reset for next segment
						consecutive = 0;
						startX = -1;
					}
				}
			}

			int firstScanY = yStart + (yEnd - yStart) / 2;
			int secondScanY = yStart + ((yEnd - yStart) * 5 / 6);

			ScanRow(firstScanY);
			if (!found)
			{
				ScanRow(secondScanY);
			}

			// When found is false, the (0, 0) coordinates carry no meaning. When several runs
			// match, the last one on the row wins.
			return new Tuple<int, int, bool>(centerX, centerY, found);
		}

	}
}
