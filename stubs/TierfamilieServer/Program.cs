// Stand-in for the Tierfamilie account server, which cannot be had. An in-memory replacement,
// written from the client's own calls, that does the real work for the routes the client uses.
// Every route lives under /api/, as the client reaches any host other than the production one.

namespace TierfamilieServer;

public static class Program
{
    public static void Main(string[] args) => Build(args).Run();

    /// <summary>
    /// The stand-in, built from the command line (e.g. <c>--urls http://127.0.0.1:5080</c>). Each
    /// part of the server maps its own routes under <c>/api</c> with one Map call here; the state
    /// is one <see cref="ServerState"/> for the whole run, which a route takes as a parameter.
    /// </summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Services.AddSingleton<ServerState>();
        // The console keeps to what matters: the address, the codes "mailed", warnings.
        builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
        var app = builder.Build();
        var api = app.MapGroup("/api");
        AccountRoutes.Map(api);
        PetRoutes.Map(api);
        VetRoutes.Map(api);
        PlacesRoutes.Map(api);
        FigureRoutes.Map(api);
        return app;
    }
}
