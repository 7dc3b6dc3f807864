using rennevex.Shared.Pos.V1;

namespace rennevex.Pos.Core.Sync;

/// <summary>Outcome of a sales push: accepted and failed counts, whether the server
/// replayed a cached response, and the individual failures.</summary>
public record PushResult(
    int Accepted,
    int Failed,
    bool ReplayedFromCache,
    IReadOnlyList<PosSaleFailedDto> Failures);
