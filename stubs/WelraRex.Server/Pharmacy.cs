namespace WelraRex.Server;

public static class PharmacyEndpoints
{
    public static void Map(RouteGroupBuilder api)
    {
    }
}
