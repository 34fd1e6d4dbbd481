/*
 * Server replacement (stub): a plain stand-in for the national pharmacy database ("Liên thông Dược
 * Quốc gia", run by the Drug Administration) that POST /pharmacy/sync/run pushes sales to. The
 * national system is outside this project: this takes the items and acknowledges each, nothing more.
 */
namespace WelraRex.Server;

public static class NationalDrugDb
{
    private static int _received;

    /// <summary>Receives the facility's items and answers one acknowledgement code per item, in order.</summary>
    public static List<string> Send(string facilityCode, IReadOnlyList<PharmaSyncItem> items)
        => items.Select(_ => $"QG{Interlocked.Increment(ref _received):D8}").ToList();
}
