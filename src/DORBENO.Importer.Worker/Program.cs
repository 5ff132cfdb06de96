/*
 * Builds the worker's host and runs it until shutdown. The GeneralImportSettings section is bound
 * once into a provider, and a Serilog console logger is built. The importer's classes are
 * registered against their interfaces, and FileImportWorker is added as the hosted service that
 * the host starts on Run.
 */
using DORBENO.DatabaseAccess.Interfaces.Importer;
using DORBENO.Importer.Abstractions.FileSystem;
using DORBENO.Importer.Abstractions.Interfaces;
using DORBENO.Importer.Abstractions.OptionsSetup;
using DORBENO.Importer.Abstractions.Services;
using DORBENO.Importer.Worker.Conversion;
using DORBENO.Importer.Worker.Extensions;
using DORBENO.Importer.Worker.FileSystem;
using DORBENO.Importer.Worker.Parsers;
using DORBENO.Importer.Worker.Processors;
using DORBENO.Importer.Worker.Services;
using DORBENO.Importer.Worker.Validation;
using DORBENO.Importer.Worker.Validators;
using DORBENO.Importer.Worker.Workers;
using DORBENO.Platform;

namespace DORBENO.Importer.Worker;

public static class Program
{
    public static void Main(string[] args) => CreateHost(args).Run();

    /// <summary>The service's composition: configuration, Serilog logger, every class against its interface, the worker.</summary>
    public static IHost CreateHost(string[] args)
    {
        // With the program's directory as content root, the host finds appsettings there even when
        // started from another working directory.
        var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings
        {
            Args = args,
            ContentRootPath = AppContext.BaseDirectory
        });

        var settingsProvider = new GeneralImportSettingsProvider();
        // Bound once at startup into a new object, so later configuration changes do not reach the
        // provider.
        settingsProvider.Set(builder.Configuration.GetSection("GeneralImportSettings").Get<GeneralImportSettingsDto>()!);

        // FromLogContext is what makes the {LogContext} property, pushed by classes such as
        // XmlValidator, appear in the output template.
        var logger = new LoggerConfiguration()
            .Enrich.FromLogContext()
            .Enrich.With(new CorrelationIdEnricher())
            .WriteTo.Console(outputTemplate:
                "[{Timestamp:HH:mm:ss} {Level:u3}] {CorrelationId} {LogContext}: {Message:lj}{NewLine}{Exception}")
            .CreateLogger();

        var services = builder.Services;
        // Registers the logger as the classes' Serilog ILogger; the host's own log goes to it too.
        services.AddSerilog(logger);
        services.AddSingleton<IGeneralImportSettingsProvider>(settingsProvider);

        // The six platform interfaces below each resolve this one instance, so they share its
        // state; AddSingleton<I, T> per interface would create six separate objects.
        services.AddSingleton<PlatformStandIn>();
        services.AddSingleton<IProcessService>(sp => sp.GetRequiredService<PlatformStandIn>());
        services.AddSingleton<IDocumentCabinetService>(sp => sp.GetRequiredService<PlatformStandIn>());
        services.AddSingleton<IDocumentFieldService>(sp => sp.GetRequiredService<PlatformStandIn>());
        services.AddSingleton<IFolderFieldService>(sp => sp.GetRequiredService<PlatformStandIn>());
        services.AddSingleton<IWorkItemService>(sp => sp.GetRequiredService<PlatformStandIn>());
        services.AddSingleton<IProcessImportRuleRepository>(sp => sp.GetRequiredService<PlatformStandIn>());

        // Scoped means one instance per DI scope, so the singleton hosted worker cannot take these
        // in its constructor without keeping one set for the process's whole life.
        services.AddScoped<IFileHelper, FileHelper>();
        services.AddScoped<IFileMover, FileMover>();
        services.AddScoped<IFolderMover, FolderMover>();
        services.AddScoped<IFileCleaner, FileCleaner>();
        // Resolving IEnumerable<IFileConverter> yields all five in this order; resolving a single
        // IFileConverter gives only the last, TiffFileConverter.
        services.AddScoped<IFileConverter, WordFileConverter>();
        services.AddScoped<IFileConverter, ExcelFileConverter>();
        services.AddScoped<IFileConverter, PowerPointFileConverter>();
        services.AddScoped<IFileConverter, ImageFileConverter>();
        services.AddScoped<IFileConverter, TiffFileConverter>();
        services.AddScoped<IFileConverterService, FileConverterService>();
        services.AddScoped<IDocumentValidator, DocumentValidator>();
        services.AddScoped<IXmlParser, XmlParser>();
        services.AddScoped<IXmlValidator, XmlValidator>();
        services.AddScoped<IPdfPageGenerator<List<(string FileName, string Error)>>, ErrorReportPdfPageGenerator>();
        services.AddScoped<IWorkItemProcessor, WorkItemProcessor>();
        services.AddScoped<IFileImportProcessor, FileImportProcessor>();
        services.AddHostedService<FileImportWorker>();

        return builder.Build();
    }
}
