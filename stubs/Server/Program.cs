// Stand-in for the app's backend server: a small ASP.NET Core program on 127.0.0.1 that answers the
// app's commands (POST /api, multipart for photos, GET /file/{id}) from an in-memory store loaded
// from seed.json at every start.
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace EvsaLio.Server
{
    public class ServerHost
    {
        public WebApplication App { get; private set; }
        public Store Store { get; private set; }
        public string Url { get; private set; }

        /// <summary>
        /// Starts the server on 127.0.0.1 and the given port (0: any free one) with a fresh copy of the seed.
        /// </summary>
        public static async Task<ServerHost> StartAsync(int port)
        {
            var builder = WebApplication.CreateBuilder();
            builder.Logging.ClearProviders();
            builder.WebHost.UseUrls($"http://127.0.0.1:{port}");

            var host = new ServerHost { Store = Store.Load(Path.Combine(AppContext.BaseDirectory, "seed.json")) };
            var handlers = new Handlers(host.Store);
            var app = builder.Build();

            app.MapPost("/api", async (HttpRequest request) =>
            {
                try
                {
                    return Results.Content(await handlers.Handle(request), "application/json");
                }
                catch (Exception e)
                {
                    Console.WriteLine($"server: {e}");
                    return Results.Problem(e.Message);
                }
            });
            app.MapGet("/file/{id}", (string id) => host.Store.Files.TryGetValue(id, out var bytes) ? Results.Bytes(bytes, "image/jpeg") : Results.NotFound());

            await app.StartAsync();
            host.App = app;
            host.Url = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses.First();
            return host;
        }

        public static async Task Main(string[] args)
        {
            var portIndex = Array.IndexOf(args, "--port");
            var port = portIndex >= 0 && portIndex + 1 < args.Length ? int.Parse(args[portIndex + 1]) : 5080;
            var host = await StartAsync(port);
            Console.WriteLine($"server: listening on {host.Url}");
            await host.App.WaitForShutdownAsync();
        }
    }
}
