namespace WelraRex.Server;

public static class BidaEndpoints
{
    public static void Map(RouteGroupBuilder api)
    {
    }
}
