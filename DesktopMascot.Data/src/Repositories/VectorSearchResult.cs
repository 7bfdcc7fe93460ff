/*
 * Pairs an owner identifier with its score from a vector search.
 */
namespace DesktopMascot.Data.Repositories;

public sealed record VectorSearchResult(Guid OwnerId, double Score);
