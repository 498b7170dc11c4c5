/*
 * Starts the connector process. It configures Serilog with a rolling file sink and a Sentry sink,
 * then builds a web host that listens only on the loopback address at port 60992. It shows a tray
 * icon wired to the close routine, checks for updates, and runs the host until it stops. Main
 * returns 1 if startup or the host throws and 0 otherwise, flushing the log in both cases.
 */
using System.Net;
using Sentry;
using Sentry.Serilog;
using Serilog;

namespace HardwareConnector;

public class Program
{
    public static async Task<int> Main(string[] args)
    {
        InitializeLogging();

        try
        {
            Log.Warning($"Starting, version: {System.Reflection.Assembly.GetEntryAssembly().GetName().Version}");
            
            // The host is built before the tray icon is shown, so the close callback captures a
            // host that already exists.
            var host = CreateHostBuilder(args).Build();
            
            TrayIcon.Show(() => Close(host));

            Updater.CheckForUpdates();

            await host.RunAsync();
        }
        catch (Exception e)
        {
            Log.Fatal(e, "Unexpected exception in main");
            return 1;
        }
        finally
        {
            Log.Information("Closing");
            Log.CloseAndFlush();
            await Task.Delay(1000);
        }

        return 0;
    }

    private static void Close(IHost host)
    {
        Log.Information("Application close routine starting");

        // None of these three tasks is awaited: finalization, host shutdown and the Sentry flush
        // run concurrently, limited only by the exit timer below.
        var handlerTask = HandlerManager.FinalizeHandlers();
        var hostTask = host.StopAsync();
        var flushTask = SentrySdk.FlushAsync(TimeSpan.FromSeconds(5));
        
        // Set up timeout on application close, after 5 seconds the application will force close
        // This currently only applies to "tray close" application event. The entire application
        // lifetime should be able to end without hanging in a graceful way.
        _ = Task.Run(async () =>
        {
            await Task.Delay(5000);
            Log.Information("Application close routine timed out after 5 seconds, force closing");
            // The timer is not cancelled when shutdown finishes first, so after 5000 ms it ends
            // the process with code 0 unless the process has already exited.
            Environment.Exit(0);
        });
    }

    public static IHostBuilder CreateHostBuilder(string[] args) =>
        Host.CreateDefaultBuilder(args)
            .ConfigureWebHostDefaults(webBuilder =>
            {
                webBuilder.UseStartup<Startup>().UseUrls().ConfigureKestrel(options =>
                {
                    // Binding to IPAddress.Loopback accepts connections only from the same
                    // machine; UseUrls() with no arguments adds no other addresses.
                    options.Listen(IPAddress.Loopback, port: 60992);
                });
                
            })
            .UseSerilog();

    private static void InitializeLogging()
    {
        // Microsoft categories log only from Warning up, while everything else starts at Debug.
        // The file sink rolls daily and at 1024*1024*1024 bytes (1 GiB), keeping 31 files. Sentry
        // records Information and above as breadcrumbs and Error and above as events, sampling 0.1
        // (10%) of traces.
        Log.Logger = new LoggerConfiguration().MinimumLevel.Debug().MinimumLevel.Override("Microsoft", Serilog.Events.LogEventLevel.Warning)
            .Enrich.WithEnvironmentName()
            .Enrich.WithEnvironmentUserName()
            .Enrich.WithMachineName()
            .Enrich.WithProcessId()
            .Enrich.WithThreadId()
            .Enrich.FromLogContext()
            .WriteTo.Async(a =>
                a.File(
                    path: ".\\Logging\\log_.txt",
                    restrictedToMinimumLevel: Serilog.Events.LogEventLevel.Verbose,
                    rollOnFileSizeLimit: true,
                    fileSizeLimitBytes: 1024 * 1024 * 1024,
                    outputTemplate: "{Timestamp} [{Level}] [{Handler}] [{Context}] {Message}{NewLine}{Exception}",
                    rollingInterval: RollingInterval.Day,
                    retainedFileCountLimit: 31),
                bufferSize: 10000)
            .WriteTo.Sentry(o =>
            {
                o.Dsn = "https://00000000000000000000000000000000@sentry.example/0";
                o.MinimumBreadcrumbLevel = Serilog.Events.LogEventLevel.Information;
                o.MinimumEventLevel = Serilog.Events.LogEventLevel.Error;
                o.Debug = false;
                o.AutoSessionTracking = true;
                o.IsGlobalModeEnabled = false;
                o.EnableTracing = true;
                o.TracesSampleRate = 0.1;
            }).CreateLogger();
    }
}
