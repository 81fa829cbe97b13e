// Stand-in for the Google Play licensing service (LVL) that CheckAndroidLVL asks on a phone. No licence server can be
// had here, so it always refuses: NOT_LICENSED, with empty signed data and signature.
using System.Threading.Tasks;

namespace GooglePlayLicensing
{
    public class LicenseResponse
    {
        public int ResponseCode;
        public string SignedData;
        public string Signature;
    }

    public static class LicenseService
    {
        public const int LICENSED = 0;
        public const int NOT_LICENSED = 0x0561;

        public static Task<LicenseResponse> CheckAccess(string packageName, int nonce)
        {
            return Task.Run(() => new LicenseResponse { ResponseCode = NOT_LICENSED, SignedData = string.Empty, Signature = string.Empty });
        }
    }
}
