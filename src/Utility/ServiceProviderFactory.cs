/*
 * Builds the application's service container once at startup, and reading ServiceProvider before
 * Init throws. Init also sets up fo-dicom's global services with a WPF image manager and replaces
 * Serilog's static logger, so LogFolder must be set before Init to move the log files.
 */
using DicomEditor.Views;
using DicomEditor.Views.Utility;
using FellowOakDicom;
using FellowOakDicom.Imaging;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Serilog;
using System;
using System.IO;

namespace DicomEditor.Utility;

public static class ServiceProviderFactory
{
    private static IServiceProvider? _serviceProvider;
    public static IServiceProvider ServiceProvider
    {
        get
        {
            if (_serviceProvider == null)
            {
                throw new NullReferenceException();
            }
            return _serviceProvider;
        }
    }

    /// <summary>
    /// Under the per-user application data folder; read only when Init builds the logger.
    /// </summary>
    public static string LogFolder { get; set; } = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TalroTor", "DicomEditor", "Log");

    public static void Init()
    {
        _serviceProvider = ConfigureDependencyInjection();
    }

    private static IServiceProvider ConfigureDependencyInjection()
    {
        var services = new ServiceCollection();

        // 나머지 DICOM 설정
        new DicomSetupBuilder()
            .RegisterServices(s => s.AddFellowOakDicom()
                                    .AddImageManager<WPFImageManager>()) 
            .Build();

        // Sends debug and above to trace output and to a daily Log file, and errors alone to a
        // daily ErrorLog file; each keeps 31 files.
        Log.Logger = new LoggerConfiguration()
            .MinimumLevel.Debug()
            .WriteTo.Trace()
            .WriteTo.File(Path.Combine(LogFolder, "Log.txt"), rollingInterval: RollingInterval.Day, retainedFileCountLimit: 31)
            .WriteTo.File(Path.Combine(LogFolder, "ErrorLog.txt"), Serilog.Events.LogEventLevel.Error, rollingInterval: RollingInterval.Day, retainedFileCountLimit: 31)
            .CreateLogger();

        services.AddLogging(loggingBuilder => loggingBuilder.AddSerilog(dispose: true));
        // Lets classes ask for the non-generic ILogger and receive the logger for category object.
        services.AddSingleton<Microsoft.Extensions.Logging.ILogger>(svc => svc.GetRequiredService<ILogger<object>>());
        services.AddSingleton<IWarningSystem, WarningSystem>();
        services.AddSingleton<IVersionUpdateManager, VersionUpdateManager>();
        return services.BuildServiceProvider();
    }
}
