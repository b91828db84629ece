/*
 * Starts the WPF desktop application. It prepares folders and UI performance settings, sets up a
 * daily rolling Serilog file log, and builds a generic host whose container holds the services,
 * the optimization catalog, the API client and the shell view model, all as singletons. OnStartup
 * then hooks the process-wide exception handlers, starts the host, shows MainWindow bound to the
 * shell and runs the shell's initialization. OnExit stops the speed test and crosshair through the
 * shell, stops and disposes the host, and flushes the log last.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using brivolin.Optimizer.Application;
using brivolin.Optimizer.Core;
using brivolin.Optimizer.UI;
using brivolin.Optimizer.Windows;
using Serilog;

namespace brivolin.Optimizer;

public partial class App
{
    /// <summary>
    /// Null until the host is built in OnStartup, so OnExit checks it before use.
    /// </summary>
    private IHost? _host;

    private async void OnStartup(object? sender, StartupEventArgs e)
    {
        // Runs before the logger is configured, and the logger's file path lies under
        // ApplicationPaths.Logs.
        ApplicationPaths.EnsureCreated();
        brivolin.Optimizer.Application.UiPerf.DetectAtStartup();
        // Performance detection runs first and the stored motion settings load next, so the Lite
        // override below replaces whatever was loaded, for this run only.
        brivolin.Optimizer.Application.FreeSlotStore.LoadMotion();
        // Perfil Lite: movimiento reducido y sin efectos de fondo.
        if (brivolin.Optimizer.Application.UiPerf.PreferLite)
        {
            brivolin.Optimizer.Application.FreeSlotStore.RuntimeReducedMotion = true;
            brivolin.Optimizer.Application.FreeSlotStore.BackgroundEffects = false;
        }

        // Events whose message template contains password, token or secret in any casing are
        // dropped. The check looks at the template text, not at the rendered property values.
        // Files roll daily with the date inserted before the extension. Each file is capped at 1
        // GiB (1,073,741,824 bytes), and the 31 newest are kept.
        Log.Logger = new LoggerConfiguration()
            .MinimumLevel.Information()
            .Enrich.FromLogContext()
            .Filter.ByExcluding(le =>
                le.MessageTemplate.Text.Contains("password", StringComparison.OrdinalIgnoreCase) ||
                le.MessageTemplate.Text.Contains("token", StringComparison.OrdinalIgnoreCase) ||
                le.MessageTemplate.Text.Contains("secret", StringComparison.OrdinalIgnoreCase))
            .WriteTo.File(
                path: Path.Combine(ApplicationPaths.Logs, "brivolin-.log"),
                rollingInterval: RollingInterval.Day,
                fileSizeLimitBytes: 1_073_741_824,
                retainedFileCountLimit: 31,
                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}")
            .CreateLogger();

        _host = Host.CreateDefaultBuilder()
            .UseSerilog()
            .ConfigureServices(services =>
            {
                services.Configure<ApiOptions>(_ => { });

                services.AddSingleton<RamCacheService>();
                services.AddSingleton<BackupService>();
                services.AddSingleton<RainbowSixService>();
                services.AddSingleton<DownloadManager>();
                services.AddSingleton<WallpaperService>();
                services.AddSingleton<CrosshairController>();
                services.AddSingleton<PowerPlanService>();
                services.AddSingleton<brivolin.Optimizer.Windows.OptimizationHistoryStore>();
                services.AddSingleton<Hardware.HardwareService>();
                services.AddSingleton<Network.NetworkService>();
                services.AddSingleton<Network.SpeedTestService>();
                services.AddSingleton<Network.SpeedTestHistoryStore>();
                services.AddSingleton<TokenStore>();
                services.AddSingleton<EntitlementService>();
                services.AddSingleton<IEntitlementService>(sp => sp.GetRequiredService<EntitlementService>());
                // The catalog is built once from the backup, power plan and RAM cache singletons.
                // The IEnumerable registration below hands out this same list instance, so
                // consumers of either type see the same optimizations.
                services.AddSingleton<IReadOnlyList<Core.IOptimization>>(sp =>
                {
                    var backup = sp.GetRequiredService<BackupService>();
                    var power = sp.GetRequiredService<PowerPlanService>();
                    var ram = sp.GetRequiredService<RamCacheService>();
                    return Optimization.OptimizationCatalog.Create(backup, power, ram);
                });
                services.AddSingleton<IEnumerable<Core.IOptimization>>(sp => sp.GetRequiredService<IReadOnlyList<Core.IOptimization>>());
                services.AddSingleton<Optimization.OptimizationEngine>();
                services.AddSingleton<Optimization.GamingModeService>();
                services.AddSingleton<Optimization.LocalConfigStore>();

                // Options come from ApiOptions.Load each time the client is configured. When they
                // are unconfigured, the base address points at the reserved .invalid domain, which
                // never resolves, so calls fail at name lookup. The primary handler accepts any
                // server certificate when the request URI is loopback, and otherwise only one with
                // no policy errors.
                services.AddHttpClient<BrivolinApiClient>((sp, client) =>
                {
                    var opts = ApiOptions.Load();
                    if (opts.IsConfigured)
                    {
                        client.BaseAddress = new Uri(opts.BaseUrl);
                    }
                    else
                    {
                        client.BaseAddress = new Uri("https://unconfigured.invalid/");
                    }

                    client.Timeout = opts.Timeout;
                })
                .ConfigurePrimaryHttpMessageHandler(static () => new HttpClientHandler
                {
                    ServerCertificateCustomValidationCallback = static (msg, _, _, errors) =>
                        (msg.RequestUri?.IsLoopback ?? false) || errors == System.Net.Security.SslPolicyErrors.None,
                });
                // The typed client above is transient; one shared instance lets the session expiry and
                // offline state of the auth and billing calls reach the shell.
                services.AddSingleton(sp => ActivatorUtilities.CreateInstance<BrivolinApiClient>(sp,
                    sp.GetRequiredService<IHttpClientFactory>().CreateClient(nameof(BrivolinApiClient))));

                // The last registration for a type wins when one instance is resolved, so
                // BrivolinApiClient resolves to the singleton above. That singleton wraps the
                // named client nameof(BrivolinApiClient), the name the typed registration uses, so
                // it shares that base address, timeout and handler.
                services.AddSingleton<Application.AuthService>();
                services.AddSingleton<Application.BillingClient>();
                services.AddSingleton<Application.RemoteConfigClient>();
                services.AddSingleton<Application.UpdateClient>();

                services.AddSingleton<Windows.DisplayChangeStore>();
                services.AddSingleton<Windows.DisplaySettingsService>();
                services.AddSingleton<Windows.NvidiaSettingsService>();
                services.AddSingleton<Windows.RestoreService>();
                services.AddSingleton<Windows.SettingsVerificationService>();
                services.AddSingleton<Windows.DisplayColorService>();
                services.AddSingleton<UI.DisplayGpuViewModel>();

                services.AddSingleton<UI.ShellViewModel>();
            })
            .Build();

        // Marking the exception handled keeps the UI running after a dispatcher exception instead
        // of ending the process.
        DispatcherUnhandledException += (_, args) =>
        {
            Log.Error(args.Exception, "Unhandled UI exception");
            args.Handled = true;
        };
        // This event cannot stop the process from terminating. It only logs, and only when the
        // thrown object is an Exception.
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
        {
            if (args.ExceptionObject is Exception ex)
            {
                Log.Fatal(ex, "Unhandled process exception");
            }
        };
        // SetObserved keeps a faulted task that nobody awaited from escalating once its exception
        // has been logged.
        TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            Log.Error(args.Exception, "Unobserved task exception");
            args.SetObserved();
        };

        // Default lets WPF use hardware rendering where the machine supports it.
        System.Windows.Media.RenderOptions.ProcessRenderMode = System.Windows.Interop.RenderMode.Default;

        await _host.StartAsync();

        // The window is shown before InitializeAsync runs, so it appears while initialization is
        // still in progress. A failed initialization is logged and the window stays open.
        var shell = _host.Services.GetRequiredService<UI.ShellViewModel>();
        new MainWindow(shell).Show();

        try
        {
            await shell.InitializeAsync();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Startup initialization failed");
        }
    }

    /// <summary>
    /// Each cleanup call sits in its own try block, so a failure in one is swallowed and does not
    /// skip the next. GetService returns null rather than throwing when the shell is not
    /// registered.
    /// </summary>
    protected override async void OnExit(ExitEventArgs e)
    {
        try
        {
            _host?.Services.GetService<UI.ShellViewModel>()?.StopSpeedTest();
        }
        catch
        {
        }

        try
        {
            _host?.Services.GetService<UI.ShellViewModel>()?.ShutdownCrosshair();
        }
        catch
        {
        }

        // _host stays null if startup ended before the host was built.
        if (_host is not null)
        {
            await _host.StopAsync();
            _host.Dispose();
        }

        // Flushing comes after the host stops, so messages written while stopping still reach the
        // log file.
        Log.CloseAndFlush();
        base.OnExit(e);
    }
}
