// Stand-in for two servers the main program (Telvanex) calls over HTTP, neither of which can be had: the production
// database's REST API (ProductionDatabaseAPICaller, SystemSettings.PDBServerURL) and the update feed (UpdateHandler,
// Properties.Settings Updates_ServerUri). Start: dotnet run --project stubs/ProductionDatabaseServer [-- port [data folder]]
// (defaults: port 5080, the ProductionDatabaseData folder beside the program). Ctrl+C stops it.
namespace ProductionDatabaseServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 5080;
            string dataFolder = args.Length > 1 ? Path.GetFullPath(args[1]) : Path.Combine(AppContext.BaseDirectory, "ProductionDatabaseData");
            using var server = new Server(port, dataFolder);
            server.Start();
            Console.WriteLine($"Production database and update feed stand-in on {server.Url}, data in {dataFolder}. Ctrl+C stops it.");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
