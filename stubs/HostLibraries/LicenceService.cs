// Stand-in for the maker's licence service. It cannot be reached from here, so it refuses every key.
namespace Sellevan.Licensing
{
    public static class LicenceService
    {
        public static bool Validate(string productId, string controllerId, string licenceKey) => false;
    }
}
