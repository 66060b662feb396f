/*
 * Sets up the Agent Controller's ASP.NET Core host: the configuration, the Serilog logger, the
 * dependency-injection registrations, the HTTP pipeline and the Kestrel listeners. The constructor
 * builds Configuration, which ConfigureServices and the Serilog setup read. ConfigureServices then
 * registers the gRPC channel to the edge controller, the storage backends, the certificate, token
 * and registration services, and the authentication. Configure orders the middleware, feeds the
 * health reporter with resolved services, and subscribes ConfigureKestrelOnChange to changes in
 * the Kestrel options, so listeners are rebuilt from ConfigService ports and certificate paths.
 * Much of this depends on static ConfigService and Program values that are read during startup.
 */
using static Syteto.API.EdgeController.V1.AgentControllerCommander;
using Grpc.Core;
using Grpc.Net.Client;
using Prometheus;
using Prometheus.SystemMetrics;
using Syteto.AgentController.Business;
using Syteto.AgentController.Business.Config;
using Syteto.AgentController.Business.Helpers;
using Syteto.AgentController.Business.Helpers.Interfaces;
using Syteto.AgentController.Business.Services;
using Syteto.AgentController.Business.Services.APIs;
using Syteto.AgentController.Business.Services.APIs.Interfaces;
using Syteto.AgentController.Business.Services.Clients;
using Syteto.AgentController.Business.Services.PKI;
using Syteto.AgentController.Business.Services.PKI.Interfaces;
using Syteto.AgentController.Business.Services.BackgroundServices;
using Syteto.AgentController.Business.Services.TokenService;
using Syteto.AgentController.Business.Services.TokenService.Interfaces;
using Syteto.AgentController.Middlewares;
using AutoMapper;
using NUglify.Helpers;
using Serilog;
using Serilog.Settings.Configuration;
using Syteto.Common.Services;
using Syteto.Common.Web;
using Microsoft.AspNetCore.Authentication.Negotiate;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.HttpsPolicy;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.OpenApi.Models;
using Swashbuckle.AspNetCore.SwaggerGen;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Net.Http;
using System.Security.Principal;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Syteto.AgentController.Business.Services.BackgroundServices.Interfaces;
using Syteto.AgentController.Business.Services.Storage;
using Syteto.AgentController.Business.Services.Storage.Interfaces;
using Syteto.AgentController.Business.Services.StateService;
using Syteto.AgentController.Business.Services.StateService.Interfaces;
using Syteto.AgentController.Business.Managers;
using System.IO;
using Syteto.AgentController.Business.Services.Clients.Interfaces;
using Prometheus.SystemMetrics.Collectors;
using System.Runtime.InteropServices;
using Syteto.AgentController.Business.Services.Interfaces;

namespace Syteto.AgentController;

/// <summary>
///     Application Startup class
/// </summary>
public class Startup
{
    /// <summary>
    /// Built in the constructor from appsettings.json and environment variables, and read later in
    /// ConfigureServices, for example for the Serilog section and SYTETO_TENANT_ID.
    /// </summary>
    public IConfiguration Configuration { get; }

    public Startup(
        IWebHostEnvironment env)
    {
        Console.WriteLine("Startup class begins to register services.");
        Console.WriteLine($"IWebHostEnvironment.EnvironmentName: {env.EnvironmentName}");
        Console.WriteLine($"IWebHostEnvironment.ContentRootPath: {env.ContentRootPath}");

        // appsettings.json is optional and reloads when it changes. Environment variables are
        // added after it, so a variable with the same key overrides the JSON value.
        var builder = new ConfigurationBuilder()
            .SetBasePath(env.ContentRootPath)
            .AddJsonFile("appsettings.json", true, true)
            .AddEnvironmentVariables();
        Configuration = builder.Build();
    }

    public void ConfigureServices(
        IServiceCollection services)
    {
        // setup Serilog logger
        var logLevel = ConfigService.SytetoLogLevel;

        // The lambda receives a fresh LoggerConfiguration and adds a rolling file sink under the
        // AgentController Logs folder only on Windows. On other systems it returns the
        // configuration unchanged, so only the console sink and any sinks named in configuration
        // apply.
        Log.Logger = new LoggerConfiguration()
                .IfNotNull(config =>
                {
                    if (OperatingSystem.IsWindows())
                    {
                        var sytetoLogPath = Path.Combine(PathHelper.AgentControllerPath, "Logs", "log.txt");
                        // Matches the console output template below, so file and console lines
                        // share one layout that carries TenantId and RequestId from the log
                        // context.
                        const string LOG_TEMPLATE = "{Timestamp:o} ({TenantId}) ({RequestId}) [{Level:u3}] ({SourceContext}) {Message} ({EventId}){NewLine}{Exception}";

                        return config
                        .WriteTo
                        .File(
                            sytetoLogPath,
                            logLevel,
                            LOG_TEMPLATE,
                            formatProvider: new CultureInfo("en-US"),
                            fileSizeLimitBytes: 10485760L,
                            rollOnFileSizeLimit: true,
                            shared: false,
                            retainedFileCountLimit: 11);
                    }

                    return config;
                }, new LoggerConfiguration())
                .Enrich.FromLogContext().Enrich.WithProperty("Application", "Syteto.AgentController")
                .ReadFrom.Configuration(Configuration, new ConfigurationReaderOptions(typeof(ConsoleLoggerConfigurationExtensions).Assembly, typeof(Startup).Assembly))
                .WriteTo
                    .Console(theme: null, outputTemplate: "{Timestamp:o} ({TenantId}) ({RequestId}) [{Level:u3}] ({SourceContext}) {Message} ({EventId}){NewLine}{Exception}",
                    formatProvider: new CultureInfo("en-US"))
                .MinimumLevel.ControlledBy(new Serilog.Core.LoggingLevelSwitch(logLevel))
                .CreateLogger();

        // This registers the options model with the DI container so all controllers/consumers can access it.
        services.AddSingleton(Program.KestrelConfigurationRoot);
        // Binds KestrelServerOptions to the "Kestrel" section of Program.KestrelConfigurationRoot.
        // This is what gives IOptionsMonitor<KestrelServerOptions> in Configure a source whose
        // changes it can report.
        services.Configure<KestrelServerOptions>(Program.KestrelConfigurationRoot.GetSection("Kestrel"));

        Log.Logger.Information("Syteto Agent Controller v{AppVersion:l} starting.", HealthReporter.Version);

        LogEnvironmentVariables();

        // The gauge's value is always 1, and the running version is carried in its label. A scrape
        // shows, for example, version{Version="x"} 1.
        MetricGaugeVersion.WithLabels(HealthReporter.Version).Set(1);

        services.AddControllers().AddJsonOptions(opt =>
        {
            // Enums in request and response JSON are written and read as their names, not as
            // numbers.
            opt.JsonSerializerOptions.Converters.Add(new JsonStringEnumConverter());
        });

        services.AddSwaggerGen(c =>
        {
            c.SwaggerDoc("v1", new OpenApiInfo
            {
                Title = "Syteto.AgentController",
                Version = "v1"
            });
            c.EnableAnnotations();
        });

        services.AddHealthChecks();

        // Clearing the inbound claim maps keeps JWT claim names such as "sub" as they are, instead
        // of translating them to long URI claim types.
        JwtSecurityTokenHandler.DefaultInboundClaimTypeMap.Clear();
        JsonWebTokenHandler.DefaultInboundClaimTypeMap.Clear();

        //Bundling
        services.AddBundles(options =>
        {
            options.AppendVersion = true;
        });

        // services
        services.AddScoped<HttpClient>();
        services.AddSingleton<SytetoUrlService>();
        services.AddSingleton<IAgentControllerHelper, AgentControllerHelper>();
        // The channel is created once, on first resolution, and shared by every consumer. Its
        // address comes from the tenant id through SytetoUrlService, so the tenant id must be
        // available by then.
        services.AddSingleton<IGrpcChannelWrapper>(serviceProvider =>
        {
            var sytetoUrlService = serviceProvider.GetRequiredService<SytetoUrlService>();
            var agentControllerHelper = serviceProvider.GetRequiredService<IAgentControllerHelper>();
            var grpcChannel = GrpcChannel.ForAddress(
                sytetoUrlService.GetEdgeCtrl(agentControllerHelper.GetTenantId(), string.Empty),
                new GrpcChannelOptions {
                    HttpHandler = new SocketsHttpHandler()
                    {
                        // Configure Keep-Alive between DCC and ECTL (we control both ends)
                        KeepAlivePingDelay = TimeSpan.FromSeconds(60),
                        KeepAlivePingTimeout = TimeSpan.FromSeconds(30),
                        EnableMultipleHttp2Connections = true
                    }
                }
            );
            // Takes the first registered logger for the wrapper, or null if none is registered.
            return new GrpcChannelWrapper(serviceProvider.GetServices<ILogger<GrpcChannelWrapper>>().FirstOrDefault(), grpcChannel);
        });

        services.AddSingleton<AgentControllerCommanderClient>(serviceProvider => {
            // The cast assumes the IGrpcChannelWrapper registration above returns a
            // GrpcChannelWrapper. Registering another implementation would make this throw
            // InvalidCastException when the client is first resolved.
            var grpcChannelWrapper = (GrpcChannelWrapper)serviceProvider.GetRequiredService<IGrpcChannelWrapper>();
            return new AgentControllerCommanderClient(grpcChannelWrapper.Channel);
        });

        if (ConfigService.MetricsEnabled())
        {
            // CPU collectors are added per operating system. On a system that is neither Linux nor
            // Windows, no CPU collector is registered.
            services.AddSystemMetrics(false);

            // These are quite CPU intensive, so limiting to specific systems

            if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                services.AddSystemMetricCollector<LinuxCpuUsageCollector>();
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                services.AddSystemMetricCollector<WindowsCpuUsageCollector>();
            }
        }

        services.AddSingleton<IStateService, StateService>();

        services.AddSingleton<IKubernetesClient, KubernetesClient>();
        services.AddSingleton<IAWSClient, AWSClient>();
        services.AddSingleton<IAzureClient, AzureClient>();
        services.AddSingleton<AttestationHelper>();

        services.AddSingleton<ICertificateService, CertificateService>();

        services.AddSingleton<ITokenService, TokenService>();
        services.AddSingleton<IRegistrationService, RegistrationService>();

        services.AddSingleton<IInstanceRegistrationService, InstanceRegistrationService>();
        services.AddSingleton<IEnvironmentService, EnvironmentService>();
        services.AddSingleton<WindowsServiceManager>();

        // The storage backend is chosen once, at startup. A non-empty Kubernetes service account
        // token selects Kubernetes-backed persistence and storage, and otherwise local file
        // persistence is used.
        if (!string.IsNullOrEmpty(KubernetesClient.GetServiceAccountToken()))
        {
            services.AddSingleton<IStoragePersistance, KubernetesPersistance>();
            services.AddSingleton<IValueStorage, KubernetesStorage>();
        }
        else
        {
            services.AddSingleton<IStoragePersistance, LocalFilePersistance>();
            services.AddSingleton<IValueStorage>(sp =>
            {
                var helper = sp.GetRequiredService<IAgentControllerHelper>();
                // Without a device code, values are kept only in memory and are lost on restart.
                // With a device code, they are written through the local file persistence
                // registered above.
                return string.IsNullOrEmpty(helper.GetDeviceCode()) ?
                    new MemoryStorage() :
                    new FileStorage(sp.GetRequiredService<IStoragePersistance>());
            });
        }

        // Transient registrations give a new instance on every resolution, unlike the singletons
        // above, which are shared for the process lifetime.
        services.AddTransient<IHttpContextAccessor, HttpContextAccessor>();
        services.AddTransient<IApiClient, ApiClient>();
        services.AddTransient<IAgentService, AgentService>();
        services.AddTransient<IAgentControllerService, AgentControllerService>();
        services.AddTransient<ITokenRequestService, TokenRequestService>();
        services.AddTransient<IKerberosClient, KerberosClient>();

        // If we are using customer-managed certificate, we need to enable redirection from HTTP to HTTPS
        if (ConfigService.CustomerManagedTlsEnabled)
        {
            services.AddHttpsRedirection(options =>
            {
                // A 307 redirect keeps the original method and body, so a POST over HTTP is
                // repeated as a POST over HTTPS on the configured HTTPS port.
                options.RedirectStatusCode = StatusCodes.Status307TemporaryRedirect;
                options.HttpsPort = ConfigService.GetPorts().Https;
            });
        }

        services.AddTransient<IAgentControllerCommanderClientWrapper, AgentControllerCommanderClientWrapper>();

        services.AddTransient<IKubernetesClient, KubernetesClient>();

        services.Configure<EdgeCommanderConfig>(config =>
        {
            // Read from the Configuration built in the constructor, so an environment variable
            // overrides an appsettings.json value with the same key.
            config.TenantId = Configuration.GetValue<string>("SYTETO_TENANT_ID");
        });

        // Negotiate is the default authentication scheme, used by the UseAuthentication middleware
        // in Configure.
        services.AddAuthentication(NegotiateDefaults.AuthenticationScheme).AddNegotiate();
        var mapperConfig = new MapperConfiguration(cfg => cfg.AddProfile(new AutoMapperProfile()));

        // The mapper is built once from AutoMapperProfile and shared as a singleton instance.
        services.AddSingleton<IMapper>(mapperConfig.CreateMapper()); // automapper
    }

    /// <summary>
    /// A static gauge that is created when the class is first used and set in ConfigureServices.
    /// </summary>
    public static readonly Gauge MetricGaugeVersion = Metrics.CreateGauge("version", "Agent Controller version.", "Version");

    public void Configure(
        IApplicationBuilder app,
        IWebHostEnvironment env,
        IServiceProvider serviceProvider)
    {
        if (env.IsDevelopment())
        {
            app.UseDeveloperExceptionPage();
        }
        else
        {
            // Outside Development, unhandled exceptions are re-executed against /Error/Error500,
            // and HSTS headers are sent.
            app.UseExceptionHandler("/Error/Error500");
            app.UseHsts();
        }

        // Registered before TenantMiddleware, authentication and routing, so a request to /health
        // is answered without passing through them.
        app.UseHealthChecks("/health", AgentControllerHealthReporter.Options);
        

        if (ConfigService.MetricsEnabled())
        {
            app.UseHttpMetrics();
            // Like /health, /metrics is served before tenant handling and authentication.
            app.UseMetricServer("/metrics");
        }

        // Log a message if certificate is missing when using customer-managed TLS enabled config
        if (ConfigService.CustomerManagedTlsEnabled)
        {
            // Resolved with GetRequiredService, so it throws at startup if the service cannot be
            // resolved while customer-managed TLS is enabled.
            var tlsCertificateSvc = serviceProvider.GetRequiredService<ITlsCertificateReportingService>();

            if (ConfigService.CustomerManagedTlsCertificate == null)
            {
                // A missing certificate only produces a console message. Startup continues, and
                // nothing is enqueued.
                Console.WriteLine("Customer-managed TLS certificate is missing even though customer-managed TLS is enabled.");
            }
            else
            {
                // this code pushes the value into the queue
                tlsCertificateSvc.EnqueueTlsCertificate(ConfigService.CustomerManagedTlsCertificate);            
            }
        }

        // GetService returns null for an unregistered service, so the health reporter may receive
        // null arguments.
        AgentControllerHealthReporter.InitService(
            app.ApplicationServices.GetService<IStateService>(),
            app.ApplicationServices.GetService<IEnvironmentService>(),
            app.ApplicationServices.GetService<IGrpcChannelWrapper>()
        );

        app.UseStaticFiles();

        // ConfigureKestrelOnChange runs only when the options monitor reports a change to the
        // bound Kestrel section, not once at this point.
        serviceProvider.GetRequiredService<Microsoft.Extensions.Options.IOptionsMonitor<KestrelServerOptions>>()
            .OnChange((options, _) => ConfigureKestrelOnChange(options));

        // If we are using customer-managed certificate, we need to enable redirection from HTTP to HTTPS
        if (ConfigService.CustomerManagedTlsEnabled)
        {
            app.UseHttpsRedirection();
        }

        // Order matters here. TenantMiddleware runs before routing, routing must precede
        // authentication and authorization so endpoint metadata is known, and UseEndpoints then
        // dispatches to the controllers.
        app.UseMiddleware<TenantMiddleware>();
        app.UseRouting();
        app.UseCookiePolicy();
        app.UseAuthentication();
        app.UseAuthorization();

        app.UseEndpoints(endpoints =>
        {
            endpoints.MapControllers();
        });

    }

    /// <summary>
    /// Configures the Kestrel server dynamically based on the current configuration and environment variables.
    /// This method sets up HTTP and HTTPS listeners according to service configuration, including custom TLS certificates when enabled.
    /// It can be triggered during runtime when configuration changes, allowing Kestrel to be reconfigured without restarting the application.
    /// </summary>
    /// <param name="options">The Kestrel server options to configure with listen endpoints.</param>
    private static void ConfigureKestrelOnChange(KestrelServerOptions options)
    {
        // Use Port settings
        var ports = ConfigService.GetPorts();

        // Configure the HTTP Endpoint (only when not disabled)
        if (!ConfigService.HttpPortDisabled())
        {
            // The plain HTTP listener is skipped when ConfigService reports the HTTP port as
            // disabled. The HTTPS listener below is always added.
            options.ListenAnyIP(ports.Http);
        }

        // Configure the HTTPS Endpoint
        options.ListenAnyIP(ports.Https, listenOptions =>
        {
            // The Kestrel section is read again on each call, so a change to the certificate paths
            // is picked up when this runs.
            var kestrelSection = Program.KestrelConfigurationRoot.GetSection("Kestrel");

            //TLS setup from the KestrelConfigurationRoot
            if (!kestrelSection.Exists()) return;

            var privateKeyPathConfig = kestrelSection.GetSection("Endpoints:Https:Certificate:KeyPath");
            var certificateChainPathConfig = kestrelSection.GetSection("Endpoints:Https:Certificate:Path");

            // UseHttps is called only when both the key path and the certificate chain path exist.
            // If the Kestrel section or either path is missing, the listener on ports.Https is
            // added without UseHttps.
            if (privateKeyPathConfig.Exists() 
                && certificateChainPathConfig.Exists())
            {
                listenOptions.UseHttps(httpOptions =>
                {
                    ConfigService.ConfigureHttps(httpOptions, certificateChainPathConfig.Value, privateKeyPathConfig.Value);
                });

                // Written to the console, not to Serilog, so this line is not affected by the
                // configured log level.
                Console.WriteLine($"Listening port: {ports.Https}");
            }
        });

        // Configure the HTTPs Endpoint for metrics - systems-only metrics for Prometheus and
        // OpenTelemetry by design
        if (ConfigService.MetricsEnabled())
        {
            // The metrics listener uses its own ports and its own HttpsPrometheus certificate
            // paths. There is no HTTP counterpart.
            var metricPorts = ConfigService.GetMetricPorts();
            options.ListenAnyIP(metricPorts.Https, listenOptions =>
            {
                var kestrelSection = Program.KestrelConfigurationRoot.GetSection("Kestrel");

                //TLS setup from the KestrelConfigurationRoot
                if (!kestrelSection.Exists()) return;

                // Note how this is different from the HTTPs port path because metrics does not
                // support HTTP at all.
                var privateKeyPathConfig = kestrelSection.GetSection("Endpoints:HttpsPrometheus:Certificate:KeyPath");
                var certificateChainPathConfig = kestrelSection.GetSection("Endpoints:HttpsPrometheus:Certificate:Path");

                if (privateKeyPathConfig.Exists() 
                    && certificateChainPathConfig.Exists())
                {
                    listenOptions.UseHttps(httpOptions =>
                    {
                        ConfigService.ConfigureHttps(httpOptions, certificateChainPathConfig.Value, privateKeyPathConfig.Value);
                    });

                    Console.WriteLine($"Listening port: {metricPorts.Https}");
                }
            });
        }
    }

    /// <summary>
    /// Logs selected environment variables in one multi-line message. Each variable is shown in a
    /// way that matches how much of its value may be logged.
    /// </summary>
    private static void LogEnvironmentVariables()
    {
        string FormatValue(string key)
        {
            var v = Environment.GetEnvironmentVariable(key);
            // An unset or empty variable is reported as "Not Present". Otherwise the full value is
            // shown in quotes.
            return string.IsNullOrEmpty(v) ? $"{key}: Not Present" : $"{key}: \"{v}\"";
        }

        string FormatPresence(string key)
        {
            var v = Environment.GetEnvironmentVariable(key);
            // Reports only whether the variable is set, so values such as the device code never
            // reach the log.
            return $"{key}: {(string.IsNullOrEmpty(v) ? "Not Present" : "Present")}";
        }

        string FormatFileNameOrPresence(string key)
        {
            var v = Environment.GetEnvironmentVariable(key);
            // Shows only the file name of a path, so /etc/tls/cert.pem is logged as "cert.pem" and
            // the directory is left out.
            return string.IsNullOrEmpty(v) ? $"{key}: Not Present"
                                           : $"{key}: \"{Path.GetFileName(v)}\"";
        }

        var lines = new List<string>
        {
            FormatValue("SELRARA_ID"),
            FormatValue("SYTETO_TENANT_ID"),
            FormatValue("SYTETO_KERBEROS_ATTESTATION_ENABLED"),
            FormatValue("SYTETO_LOG_LEVEL"),
            FormatValue("SYTETO_METRICS_ENABLED"),
            FormatValue("SYTETO_STACK_DOMAIN"),
            FormatValue("SYTETO_HTTP_PORT_DISABLED"),
            FormatPresence("SYTETO_DEVICE_CODE"),
            FormatPresence("SYTETO_MANAGED_TLS_HOSTNAME"),
            FormatFileNameOrPresence("TLS_PEM_PATH"),
            FormatFileNameOrPresence("TLS_KEY_PATH")
        };

        // SERVICE_LOGON_ACCOUNT is checked only on Windows, and only its presence is reported.
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            lines.Add(FormatPresence("SERVICE_LOGON_ACCOUNT"));
        }

        // Lines are joined with the platform newline under a header, and the invariant culture
        // keeps the formatting independent of the host locale.
        string message = string.Format(
            CultureInfo.InvariantCulture,
            "Logging environment variables on Agent Controller startup:{0}{1}",
            Environment.NewLine, string.Join(Environment.NewLine, lines));
        Log.Logger.Information(message);
    }
}
