namespace WelraRex.Server;

public static class HrEndpoints
{
    public static void Map(RouteGroupBuilder api)
    {
    }
}
