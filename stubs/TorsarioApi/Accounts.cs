// Stand-in for the Torsario Games API: account endpoints (filled in by the accounts work).
namespace TorsarioApi;

public static class Accounts
{
    public static void Map(RouteGroupBuilder api, State state, string realm)
    {
    }
}
