/*
 * Plain data holders for a hardware spec check: each GpuInfo describes one adapter and its
 * recommendations, and SpecInfo gathers those adapters with error and minimum-spec flags.
 */
namespace SpecChecker
{
	public class GpuInfo
	{
		public string AdapterName;

		public uint VendorId;

		public uint DeviceId;

		public bool NotListed;

		public string NotListedInfo;

		public int RecommendedVideoQuality;

		public uint RecommendedWidth;

		public uint Benchmark;

		public bool Mobile;

		public GpuInfo(string adapterName, uint vendorId, uint deviceId)
		{
			AdapterName = adapterName;
			VendorId = vendorId;
			DeviceId = deviceId;
			// Adapters start as not listed, with zeroed recommendations, until something fills
			// them in.
			NotListed = true;
			RecommendedVideoQuality = 0;
			RecommendedWidth = 0u;
			Benchmark = 0u;
			Mobile = false;
		}
	}

	public class SpecInfo
	{
		public bool IsError;

		public string ErrorMessage;

		public bool IsUnderMinSpec;

		public string UnderMinSpecReason;

		public GpuInfo[] GpuInfo;

		/// <summary>
		/// Index into the GpuInfo array; it defaults to 0, which only points at an adapter once the
		/// array has at least one element.
		/// </summary>
		public uint BestGpuIndex;

		public SpecInfo()
		{
			IsError = false;
			IsUnderMinSpec = false;
			BestGpuIndex = 0u;
		}
	}

	public class Specs
	{
		public Specs()
		{
		}
	}
}
