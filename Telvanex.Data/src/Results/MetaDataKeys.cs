/*
 * Holds constant key and setting names for image scale and cantilever metadata, matched as exact
 * strings.
 */
namespace Telvanex.Data.Results
{
	public static class MetaDataKeys
	{
		public const string ScaledPixelWidthKey = "ScaledPixelWidthInMicrometer";
		public const string ScaledPixelHeightKey = "ScaledPixelHeightInMicrometer";
		public const string ImageMetaDataName = "ImageMetaData";
		public const string CantileverDataName = "CantileverData";
	}
}
