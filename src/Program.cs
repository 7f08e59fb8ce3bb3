/*
 * Starts the web host. A separate configuration built from appsettings.json, environment variables
 * and the command line, with later sources overriding earlier ones, feeds the HTTPS certificate
 * choice. Kestrel's HTTPS defaults limit TLS to 1.2 and 1.3, and Startup wires services and the
 * hub.
 */
using System;
using System.Security.Authentication;
using System.Text;
using System.Transactions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Server.Kestrel.Https;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Panther.Server;
using Panther.Server.Hubs;
using Panther.Server.Helpers;

namespace Panther.Server;

public class Program
{
    public static void Main(string[] args)
    {
        Console.OutputEncoding = Encoding.UTF8;

        CreateHostBuilder(args).Build().Run();
    }

    public static IHostBuilder CreateHostBuilder(string[] args)
    {
        // Built before the host because the HTTPS callback needs certificate settings; AddJsonFile
        // is not optional, so a missing appsettings.json throws at Build.
        var configuration = new ConfigurationBuilder()
            .AddJsonFile("appsettings.json")
            .AddEnvironmentVariables()
            .AddCommandLine(args)
            .Build();

        return Host.CreateDefaultBuilder(args)
            .ConfigureWebHostDefaults(webBuilder =>
            {
                webBuilder.ConfigureLogging(logging => logging.AddSimpleConsole());
                webBuilder
                    .ConfigureKestrel(options =>
                        options.ConfigureHttpsDefaults(c =>
                            {
                                c.SslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13;
                                // Runs when HTTPS defaults are applied, so a new self-signed
                                // certificate is made each time unless both PEM files exist.
                                c.ServerCertificate = CertificateHelper.GenerateSelfSignedServerCertificate(configuration);
                            }
                        )
                    )
                    .ConfigureAppConfiguration(app =>
                    {
                        // AppContext.BaseDirectory ends in a separator, so GetDirectoryName
                        // returns that directory itself, e.g. "/app/" gives "/app".
                        app.SetBasePath(System.IO.Path.GetDirectoryName(AppContext.BaseDirectory) ??
                                        System.IO.Directory.GetCurrentDirectory());
                    })
                    .UseStartup<Startup>();
            });
    }
}
