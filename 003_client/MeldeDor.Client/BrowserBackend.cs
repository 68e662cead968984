using System;
using MeldeDor.Overlay;

namespace MeldeDor.Client;

//A browser host plus its optional world layer, with the owner disposed alongside the host
internal sealed class BrowserBackend : IDisposable
{
    private readonly IDisposable? _owner;

    public BrowserBackend(IBrowserHost host,
                          Action<nint>? setTarget = null,
                          Action<bool>? setWanted = null,
                          IDisposable? owner = null,
                          IWorldLayer? world = null)
    {
        Host = host;
        World = world;
        // No-op defaults let callers invoke SetTarget and SetWanted without null checks.
        SetTarget = setTarget ?? (_ => { });
        SetWanted = setWanted ?? (_ => { });
        _owner = owner;
    }

    public IBrowserHost Host { get; }
    public IWorldLayer? World { get; }
    public Action<nint> SetTarget { get; }
    public Action<bool> SetWanted { get; }

    //Builds one independent host stack per call: a fresh OverlayHost, the host made over it and
    //the optional world layer; the OverlayHost is disposed if building the host fails
    public static Func<string, BrowserBackend> ForOverlay(
        Func<OverlayHost, string, IBrowserHost> makeHost,
        Func<IBrowserHost, IWorldLayer>? makeWorld = null)
        => profile =>
        {
            var owner = new OverlayHost();
            // The catch covers both makeHost and makeWorld, so a failed build disposes the
            // OverlayHost before rethrowing.
            try
            {
                var host = makeHost(owner, profile);
                return new(host, owner.SetTarget, _ => { }, owner, makeWorld?.Invoke(host));
            }
            catch
            {
                owner.Dispose();
                throw;
            }
        };

    public void Dispose()
    {
        // The host is disposed before the OverlayHost it was built over, and the owner is still
        // disposed if the host's Dispose throws.
        try
        {
            Host.Dispose();
        }
        finally
        {
            _owner?.Dispose();
        }
    }
}
