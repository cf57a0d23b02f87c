/*
 * Sets up controllers with Newtonsoft JSON and fills Spin's static state from configuration before
 * the app is built. SpinClient reads the cache through Spin, so it has to exist before any request
 * is served.
 */
using System.Collections.Generic;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using TransactionRequestListener.Cache;
using TransactionRequestListener.SPinClient;
using TransactionRequestListener.SPinClient.DTOs;

namespace TransactionRequestListener
{
    public static class Program
    {
        public static void Main(string[] args) => CreateApp(args).Run();

        /// <summary>Reads the settings into Spin, resends what an earlier run left in the cache, and builds the web app.</summary>
        public static WebApplication CreateApp(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            // AddApplicationPart names this assembly explicitly, so its controllers are found even
            // when a different entry assembly builds the app.
            builder.Services.AddControllers().AddApplicationPart(typeof(Program).Assembly).AddNewtonsoftJson();

            var config = builder.Configuration;
            Spin.LogFile = config["LogFile"];
            // Get returns null when the Terminals section is absent, so the list falls back to
            // empty.
            Spin.Terminals = config.GetSection("Terminals").Get<List<Terminal>>() ?? new List<Terminal>();
            // A missing CacheFile setting passes null here, and File.Exists returns false for
            // null, so the cache starts empty.
            Spin.ObjectsToSendCache = new ObjectsToSendCache(config["CacheFile"]);
            Spin.ObjectsToSendStateQueue = new ObjectsToSendStateQueue();

            var app = builder.Build();
            app.MapControllers();
            return app;
        }
    }
}
