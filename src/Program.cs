/*
 * Builds and runs the agent controller's generic host. ConfigService is initialized first. During
 * app configuration a separate Kestrel configuration root is built and kept in a static property
 * so the later ConfigureKestrel callback can bind from it. Endpoint URLs are written into that
 * root only while the HTTP port is enabled; otherwise ConfigService is handed the root to fill in.
 * The background services are then registered, and on Windows the host also gets service
 * integration and a lifecycle service.
 */
using Syteto.AgentController.Business.Services;
using Syteto.AgentController.Business.Services.BackgroundServices;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Serilog;
using System;
using System.Linq;
using System.Runtime.InteropServices;
using Syteto.AgentController.Business.Services.BackgroundServices.Interfaces;
using Syteto.AgentController.Business.Services.KestrelConfiguration;

namespace Syteto.AgentController
{
    public static class Program
    {
        // Config values captured in CreateHostBuilder for later use in ConfigureKestrel
        internal static IConfigurationRoot? KestrelConfigurationRoot { get; private set; }

        public static void Main(string[] args)
        {
            var host = CreateHostBuilder(args).Build();
            host.Run();
        }

        public static IHostBuilder CreateHostBuilder(string[] args)
        {
            Console.WriteLine("Current Directory: " + Environment.CurrentDirectory);

            // ConfigService is initialized before any callback below queries it; those callbacks
            // only run later, when Build is called in Main.
            ConfigService.Initialize();

            // If Agent Controller is started as a Windows service the current folder may be system32 folder and so we need to port the current folder to physical location
            var hostBuilder = Host.CreateDefaultBuilder(args)
                        .UseContentRoot(Environment.CurrentDirectory)
                        .UseSerilog()
                    .ConfigureAppConfiguration(
                    (_, _) =>
                    {
                        // This builder is separate from the host's own configuration, so its
                        // values are read only through KestrelConfigurationRoot and not through
                        // the host's IConfiguration.
                        var kestrelConfigurationBuilder = new ConfigurationBuilder();
                        // Added to the config sources to allow reading the configuration section before the Configure call
                        kestrelConfigurationBuilder.Add(new KestrelConfigurationSource());
                        KestrelConfigurationRoot = kestrelConfigurationBuilder.Build();

                        // First throws if no KestrelConfigurationProvider is present. Since only
                        // that one source was added, this finds the provider just built, and the
                        // cast exposes its Set method.
                        var kestrelConfigProvider = (KestrelConfigurationProvider)KestrelConfigurationRoot.Providers.First(p => p is KestrelConfigurationProvider);

                        if (!ConfigService.HttpPortDisabled())
                        {
                            kestrelConfigProvider.Set("Kestrel:Endpoints:Http:Url", $"http://*:{ConfigService.GetPorts().Http}");
                        }
                        else
                        {
                            // With HTTP disabled, no URL is set here, and ConfigService receives
                            // the root to configure the endpoints instead.
                            ConfigService.ConfigureInitialKestrel(KestrelConfigurationRoot);
                        }

                        // The Prometheus endpoint also depends on the HTTP port, so with HTTP
                        // disabled the metrics listener is not added here even when metrics are
                        // enabled.
                        if (!ConfigService.HttpPortDisabled() && ConfigService.MetricsEnabled())
                        {
                            kestrelConfigProvider.Set("Kestrel:Endpoints:HttpPrometheus:Url", $"http://*:{ConfigService.GetMetricPorts().Http}");
                        }

                        Console.WriteLine("IHostBuilder.ConfigureAppConfiguration was completed.");
                    }
                )
                        .ConfigureWebHostDefaults(webBuilder => {
                            webBuilder.UseStartup<Startup>();
                        })
                        .ConfigureWebHost(webBuilder => {
                            // This callback runs after ConfigureAppConfiguration has set
                            // KestrelConfigurationRoot, which the null-forgiving operator below
                            // relies on.
                            webBuilder.ConfigureKestrel((_, options) =>
                            {
                                if (!ConfigService.IsKestrelAlreadyConfigured)
                                {
                                    var kestrelConfigurationSection = KestrelConfigurationRoot!.GetSection("Kestrel");
                                    // With reloadOnChange set, Kestrel can rebind its endpoints
                                    // when this configuration reports a reload.
                                    options.Configure(kestrelConfigurationSection, reloadOnChange: true);

                                    ConfigService.MarkKestrelConfigurationState();
                                }

                                // The TLS step sits outside the guard, so it runs on every
                                // invocation of this callback, even when the section binding above
                                // is skipped.
                                if (ConfigService.CustomerManagedTlsEnabled)
                                {
                                    ConfigService.ConfigureKestrelIfCustomerManagedTlsEnabled(new KestrelServerOptionsWrapper(options), KestrelConfigurationRoot);
                                }
                            });
                        });

            hostBuilder
                        .ConfigureServices(service =>
                        {
                            service.AddHostedService<ApplicationStartupService>();
                        })
                        .ConfigureServices(service =>
                        {
                            service.AddHostedService<KerberosAttestationCertificateExpirationMonitor>();
                        })
                        .ConfigureServices(service =>
                        {
                            // The concrete type is registered once and resolved for both the
                            // interface and the hosted service, so all three registrations share
                            // one instance.
                            service.AddSingleton<TlsCertificateReportingService>();
                        })
                        .ConfigureServices(service =>
                        {
                            service.AddSingleton<ITlsCertificateReportingService>(svcProv => svcProv.GetRequiredService<TlsCertificateReportingService>());
                        })
                        .ConfigureServices(service =>
                        {
                            service.AddHostedService(svcProv => svcProv.GetRequiredService<TlsCertificateReportingService>());
                        })
                        .ConfigureServices(service =>
                        {
                            service.AddHostedService<ManagedTlsCertificateUpdater>();
                        })
                        .ConfigureServices(service =>
                        {
                            service.AddHostedService<ManagedTlsCertificateExpirationMonitor>();
                        })
                        .ConfigureServices(service =>
                        {
                            service.AddHostedService<CloudHealthReportingService>();
                        });

            // Only on Windows does the host get a service name and the LifecycleHostedService; on
            // other systems neither is registered.
            if (OperatingSystem.IsWindows())
            {
                hostBuilder.UseWindowsService(options =>
                {
                    options.ServiceName = "selrara";
                })
                .ConfigureServices(service =>
                {
                    service.AddHostedService<LifecycleHostedService>();
                });
            }

            return hostBuilder;
        }
    }
}
