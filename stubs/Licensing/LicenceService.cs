// Stand-in for the licence service of IC Tools, which is outside this code and can't be had here.
// It never confirms a licence: every question is refused.
namespace Licensing
{
    public static class LicenceService
    {
        /// <summary>Whether this computer holds a licence for the product. The stand-in always answers no.</summary>
        public static bool IsLicensed(string product, string computer) => false;
    }
}
