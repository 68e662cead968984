using MeldeDor.Client.Executor;

namespace MeldeDor.Client.Sync;

/// <summary>Where this client has shown a ped, so a pose the server has not changed does not reach the game again.</summary>
/// <param name="At">Where it was shown, in game coordinates.</param>
/// <param name="Heading">Its heading in game radians.</param>
/// <param name="UnixMs">When it was shown, in wall-clock milliseconds.</param>
internal readonly record struct PuppetShown(GxVec3 At, float Heading, long UnixMs);
