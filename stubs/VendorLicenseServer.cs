// Stand-in for the vendor licence server: none can be reached here, so every licence request is refused.
namespace NinjaTrader.NinjaScript
{
	internal static class VendorLicenseServer
	{
		public static bool IsLicensed(int productId)
		{
			return false;
		}
	}
}
