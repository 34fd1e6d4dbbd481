namespace WelraRex.Server;

public static class ReportEndpoints
{
    public static void Map(RouteGroupBuilder api)
    {
    }
}
