using System.Windows;
using DesktopMascot.App.Services;
using DesktopMascot.Core.Settings;
using DesktopMascot.Scripting.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Serilog;

namespace DesktopMascot.App.Infrastructure;

/// <summary>
/// Hourly chime and idle talk: at each full hour the mascot says the time, and while the user is
/// at the PC it says an AI saying every IdleTalkIntervalMinutes, up to IdleTalkDailyLimit a day.
/// </summary>
public sealed class EventScheduler(AppSettings settings, TimeProvider time, IIdleTimeProvider idle, IServiceProvider services) : BackgroundService
{
    /// <summary>No input for this long means the user has left the PC.</summary>
    private static readonly TimeSpan AwayAfter = TimeSpan.FromMinutes(5);

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var now = time.GetLocalNow();
        var lastChime = (now.Date, now.Hour);
        var interval = TimeSpan.FromMinutes(settings.Events.IdleTalkIntervalMinutes);
        var nextTalk = now + interval;
        var talkDay = now.Date;
        var talks = 0;
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(20), time);
        while (await timer.WaitForNextTickAsync(stoppingToken))
        {
            now = time.GetLocalNow();
            try
            {
                if (settings.Events.HourlyChime && (now.Date, now.Hour) != lastChime)
                {
                    lastChime = (now.Date, now.Hour);
                    await CreateRuntime().WriteMessageAsync($"{now.Hour}時になったよ。", true, stoppingToken);
                }
                if (now.Date != talkDay) (talkDay, talks) = (now.Date, 0);
                if (settings.Events.IdleTalk && now >= nextTalk && talks < settings.Events.IdleTalkDailyLimit)
                {
                    nextTalk = now + interval;
                    if (idle.GetIdleTime() < AwayAfter)
                    {
                        talks++;
                        await CreateRuntime().SayAsync("ユーザーにひとこと話しかけてください。", stoppingToken);
                    }
                }
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                Log.Warning(exception, "定期イベントの実行に失敗しました");
            }
        }
    }

    /// <summary>The runtime holds windows, so it is made on the UI thread.</summary>
    private AppScriptRuntime CreateRuntime() => Application.Current.Dispatcher.Invoke(() =>
        ActivatorUtilities.CreateInstance<AppScriptRuntime>(services, "", services.GetRequiredService<ScriptHost>()));
}
