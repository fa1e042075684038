// Part of the back-office stand-in: console entry point.
namespace GarrozoServer;

static class Program
{
    static void Main(string[] args)
    {
        int tds = 6010, http = 6080;
        for (int i = 0; i + 1 < args.Length; i++)
        {
            if (args[i] == "--tds") tds = int.Parse(args[++i]);
            else if (args[i] == "--http") http = int.Parse(args[++i]);
        }
        using var bo = BackOffice.Start(tds, http);
        Console.WriteLine("GARROZO_CONTROL_SERVER=" + bo.DataSource);
        Console.WriteLine("GARROZO_IMAGE_SERVICE=" + bo.ImageServiceUrl);
        Thread.Sleep(Timeout.Infinite);
    }
}
