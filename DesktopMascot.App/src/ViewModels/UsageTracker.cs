/*
 * Accumulates daily token counts and an estimated dollar cost per provider and model in the
 * database. Each call opens its own context, finds or creates the row for today, provider and
 * model, adds this request's counts, prices it from the configured model rates when the model is
 * listed, then saves.
 */
using DesktopMascot.Core.Ai;
using DesktopMascot.Core.Settings;
using DesktopMascot.Data;
using DesktopMascot.Data.Entities;
using Microsoft.EntityFrameworkCore;

namespace DesktopMascot.App.ViewModels;

public sealed class UsageTracker(IDbContextFactory<MascotDbContext> contexts, AppSettings settings)
{
    public async Task RecordAsync(string providerId, string modelId, TokenUsage usage, CancellationToken cancellationToken = default)
    {
        await using var db = await contexts.CreateDbContextAsync(cancellationToken);
        // Uses local time, so the row changes at local midnight.
        var date = DateOnly.FromDateTime(DateTime.Now);
        // SingleOrDefaultAsync throws if more than one row matches.
        var record = await db.UsageRecords.SingleOrDefaultAsync(x =>
            x.Date == date && x.ProviderId == providerId && x.ModelId == modelId, cancellationToken);
        if (record == null)
        {
            record = new UsageRecordEntity { Date = date, ProviderId = providerId, ModelId = modelId };
            db.UsageRecords.Add(record);
        }

        record.RequestCount++;
        record.InputTokens += usage.InputTokens;
        record.OutputTokens += usage.OutputTokens;
        record.CacheReadTokens += usage.CacheReadTokens;
        record.CacheWriteTokens += usage.CacheWriteTokens;

        var provider = settings.Providers.FirstOrDefault(x => x.Id == providerId);
        var model = provider?.Models.FirstOrDefault(x => x.Id == modelId);
        // Unlisted models still get token counts but add no cost.
        if (model != null)
            record.EstimatedCostUsd += (usage.InputTokens - usage.CacheReadTokens) * model.InputUsdPerMTok / 1_000_000 +
                                       usage.OutputTokens * model.OutputUsdPerMTok / 1_000_000;
        await db.SaveChangesAsync(cancellationToken);
    }
}
