// Stand-in for the host's Steamworks: only what src/ calls (the type is only looked up by name).
namespace Steamworks
{
    public static class SteamAPI
    {
    }
}
