/*
 * Registers SignalR with MessagePack and one shared DeviceService. It then builds the request
 * pipeline: CORS, routing, HTTPS redirection and the CLI hub at /sr/cli.
 */
using System;
using System.Text.Json;
using System.Threading.Channels;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Panther.Server.Hubs;
using Panther.Server;

namespace Panther.Server;

public class Startup
{
    public void ConfigureServices(IServiceCollection services)
    {
        services.AddCors();
        services.AddSignalR(hubOptions =>
            {
                // The server pings every 15 seconds and treats a client that sends nothing for 60
                // seconds, four ping intervals, as disconnected.
                hubOptions.KeepAliveInterval = TimeSpan.FromSeconds(15);
                hubOptions.ClientTimeoutInterval = TimeSpan.FromSeconds(60);
            })
            .AddMessagePackProtocol();

        // A singleton, so every hub instance, created per hub call, shares the same DeviceService
        // and its connect lock.
        services.AddSingleton<DeviceService>();
    }

    public void Configure(IApplicationBuilder app, IWebHostEnvironment env)
    {
        if (env.IsDevelopment())
        {
            app.UseDeveloperExceptionPage();
        }

        // No origin is trusted, not even the null origin of a sandboxed frame or a local file.
        app.UseCors(builder =>
            builder.WithOrigins()
                .AllowAnyHeader()
                .AllowAnyMethod()
                .AllowCredentials()
        );

        app.UseRouting();
        app.UseHttpsRedirection();
        // W, R and the snapshot methods are all reached through this one hub path.
        app.UseEndpoints(endpoints => { endpoints.MapHub<CLIHub>("/sr/cli"); });
    }
}
