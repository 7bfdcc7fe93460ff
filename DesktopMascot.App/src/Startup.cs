/*
 * Builds the app's generic host with Serilog logging and registers its services, windows and data
 * components, mostly as singletons shared by the whole app. The caller loads paths, settings and
 * the settings store beforehand, and they are registered as ready instances. Launch options are
 * parsed from the same arguments. The OpenAI embedder and chat client are built by factories on
 * first resolution from the stored API key, and fall back to the Unavailable implementations when
 * no key is stored. Database access and conversation handling are scoped, and script runtimes are
 * created per script through the container.
 */
using DesktopMascot.App.Infrastructure;
using DesktopMascot.App.Rendering;
using DesktopMascot.App.Services;
using DesktopMascot.App.ViewModels;
using DesktopMascot.App.Views;
using DesktopMascot.Core.Ai;
using DesktopMascot.Core.Domain;
using DesktopMascot.Core.Persistence;
using DesktopMascot.Core.Settings;
using DesktopMascot.Data;
using DesktopMascot.Data.Repositories;
using DesktopMascot.Ai;
using DesktopMascot.Ai.Conversation;
using DesktopMascot.Ai.OpenAI;
using DesktopMascot.Ai.Prompting;
using DesktopMascot.Ai.Resilience;
using DesktopMascot.Ai.Streaming;
using DesktopMascot.Ai.Tools;
using DesktopMascot.Plugins.Abstractions;
using DesktopMascot.Scripting.Diagnostics;
using DesktopMascot.Scripting.Hosting;
using DesktopMascot.Scripting.IO;
using DesktopMascot.Scripting.Runtime;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Serilog;

namespace DesktopMascot.App;

public static class Startup
{
    public static IHost BuildHost(string[] args, AppPaths paths, SettingsStore settingsStore, AppSettings settings)
    {
        ArgumentNullException.ThrowIfNull(args);
        ArgumentNullException.ThrowIfNull(paths);
        // Launch options are parsed inside the ConfigureServices callback, so parsing happens when
        // Build runs, not when the builder is created.
        return Host.CreateDefaultBuilder(args)
            .UseSerilog()
        .ConfigureServices(services => ConfigureServices(services, paths, settingsStore, settings, AppLaunchOptions.Parse(args)))
            .Build();
    }

    private static void ConfigureServices(IServiceCollection services, AppPaths paths, SettingsStore settingsStore, AppSettings settings, AppLaunchOptions launchOptions)
    {
        services.AddSingleton<SpriteRepository>();
        services.AddSingleton<CharacterState>();
        services.AddSingleton<MascotViewModel>();
        services.AddSingleton<MascotWindow>();
        services.AddSingleton<BalloonWindow>();
        services.AddSingleton<SettingsWindow>();
        services.AddSingleton<ChatWindow>();
        services.AddSingleton<LogViewerWindow>();
        services.AddSingleton<ConversationLogService>();
        services.AddSingleton<ConversationExporter>();
        services.AddSingleton<MemoryManagementService>();
        services.AddSingleton<MemoryPane>();
        services.AddSingleton<RetentionService>();
        services.AddSingleton<IIdleTimeProvider, WindowsIdleTimeProvider>();
        services.AddSingleton(TimeProvider.System);
        services.AddSingleton<EventScheduler>();
        // The hosted-service registration resolves the existing singleton rather than creating a
        // second instance, so the host starts and stops the same EventScheduler that other
        // services inject.
        services.AddHostedService(provider => provider.GetRequiredService<EventScheduler>());
        services.AddSingleton<ChatViewModel>();
        services.AddSingleton<StreamingBalloonSink>();
        services.AddSingleton<UsageTracker>();
        services.AddSingleton<StreamingChatPipeline>();
        services.AddSingleton<PromptBuilder>();
        services.AddSingleton<ChatErrorPresenter>();
        // The factory's result is a singleton, so the key is read once, on first resolution; a key
        // saved later reaches the embedder only in a newly built host. Both branches pass the same
        // model id and the same 1536 argument.
        services.AddSingleton<IEmbedder>(provider =>
        {
            var apiKey = provider.GetRequiredService<SecretStore>().Get("openai");
            return string.IsNullOrWhiteSpace(apiKey)
                ? new UnavailableEmbedder("openai", settings.Ai.EmbeddingModelId, 1536)
                : new OpenAIEmbedder(apiKey, settings.Ai.EmbeddingModelId, 1536, OpenAiEndpoint(settings));
        });
        services.AddSingleton<VectorIndex>();
        services.AddSingleton<FtsIndex>();
        services.AddSingleton<MemoryService>();
        services.AddSingleton<TrayIconHost>();
        services.AddSingleton<MonitorService>();
        services.AddSingleton<WindowStateService>();
        services.AddSingleton<EffectRunner>();
        services.AddSingleton(paths);
        services.AddSingleton(launchOptions);
        services.AddSingleton(settingsStore);
        services.AddSingleton(settings);
        services.AddSingleton(new UserCallNameState(settings.Character.UserCallName));
        // This is registered after the factories that use it, which is fine because those
        // factories run only when first resolved.
        services.AddSingleton(new SecretStore(paths.SecretsFile));
        // Like the embedder, the chat client is created once and keeps whichever key, or missing
        // key, was stored at first resolution.
        services.AddSingleton<IChatClient>(provider =>
        {
            var apiKey = provider.GetRequiredService<SecretStore>().Get("openai");
            if (string.IsNullOrWhiteSpace(apiKey))
            {
                return new UnavailableChatClient("openai", "missing_api_key", "OpenAI API キーが設定されていません。");
            }
            // Single throws InvalidOperationException unless exactly one provider has the id
            // "openai", and OpenAiEndpoint repeats the same lookup.
            var openAi = settings.Providers.Single(x => x.Id == "openai");
            // Only models with a chat or summarize role are described to the client; for example,
            // a model whose only role is embedding is dropped.
            var descriptors = openAi.Models.Where(x => x.Roles.Contains("chat") || x.Roles.Contains("summarize"))
                .Select(x => new ModelDescriptor(x.Id, x.DisplayName, x.ContextWindow, x.MaxOutput, x.Streaming, x.ToolUse, x.StructuredOutput))
                .ToArray();
            // Layering order: tool calls wrap the resilient client, which wraps the raw client, so
            // each tool round trip passes through the resilience layer. With tool use off the
            // model is offered no tools.
            var resilient = new ResilientChatClient(new OpenAIChatClient(apiKey, descriptors, OpenAiEndpoint(settings)));
            // EnableToolUse and MaxToolIterations come from the settings instance passed in at
            // startup, read when the client is first resolved.
            return settings.Ai.EnableToolUse ? new ToolCallingChatClient(
                resilient,
                provider.GetRequiredService<ToolCatalog>(),
                provider.GetRequiredService<ToolDispatcher>(),
                settings.Ai.MaxToolIterations) : resilient;
        });
        // A scoped context and a context factory are both registered for the same SQLite file; the
        // factory lets code outside a scope create its own short-lived contexts.
        services.AddDbContext<MascotDbContext>(options => options.UseSqlite("Data Source=" + paths.DatabaseFile));
        services.AddDbContextFactory<MascotDbContext>(options => options.UseSqlite("Data Source=" + paths.DatabaseFile));
        // Scoped registrations: each created scope gets its own DbInitializer, repositories and
        // ConversationService.
        services.AddScoped<DbInitializer>();
        services.AddScoped<IConversationRepository, ConversationRepository>();
        services.AddScoped<IMemoryRepository, MemoryRepository>();
        services.AddSingleton<IScriptGlobalRepository, ScriptGlobalRepository>();
        services.AddSingleton<ScriptScope>();
        services.AddSingleton<ScriptFileReader>();
        services.AddSingleton<ScriptCompiler>();
        // Each call of the runtime factory creates a new AppScriptRuntime, passing the script path
        // and host as explicit constructor arguments and filling its remaining parameters from the
        // container.
        services.AddSingleton(provider => new ScriptHost(
            provider.GetRequiredService<ScriptFileReader>(),
            provider.GetRequiredService<ScriptCompiler>(),
            provider.GetRequiredService<ScriptScope>(),
            (path, host) => ActivatorUtilities.CreateInstance<AppScriptRuntime>(provider, path, host)));
        services.AddSingleton<PluginPermissionService>();
        // PluginHost receives the permission service's Create method as a delegate rather than the
        // service itself.
        services.AddSingleton(provider => new PluginHost(provider.GetRequiredService<PluginPermissionService>().Create));
        services.AddSingleton<IMascotTool, SetExpressionTool>();
        services.AddSingleton<ToolCatalog>();
        services.AddSingleton<IToolConfirmation, WpfToolConfirmation>();
        services.AddSingleton<ToolDispatcher>();
        services.AddSingleton<PluginToolPublisher>();
        services.AddScoped<ConversationService>();
        services.AddSingleton<CrashHandler>();
        services.AddSingleton<FileTypeRegistrar>();
    }

    /// <summary>The "openai" provider's endpoint from the settings; null is the service's own address.</summary>
    private static Uri? OpenAiEndpoint(AppSettings settings)
        => settings.Providers.Single(x => x.Id == "openai").Endpoint is { } endpoint ? new Uri(endpoint) : null;
}
