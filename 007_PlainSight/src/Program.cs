/*
 * Starts the game: passes the path of services.txt beside the executable to
 * PSConstants.ReadServiceAddresses, then sets the dedicated-data export flag from the arguments
 * before Run.
 */
namespace PlainSight
{
    static class Program
    {
        static void Main(string[] args)
        {
            PSConstants.ReadServiceAddresses(System.IO.Path.Combine(System.AppContext.BaseDirectory, "services.txt"));
            using (PlainSight game = new PlainSight())
            {
                // --export-dedicated: hosting a game writes DedicatedContent/ for the dedicated server.
                FenmeNia.Global.devData.ExportDedicatedData = System.Array.IndexOf(args, "--export-dedicated") >= 0;
                game.Run();
            }
        }
    }
}
