// Stand-in for the licence server. The real server is not part of this build, so this IRemoteCaller
// refuses every request: it never grants a licence or a trial and never confirms a stored licence.
// It is compiled into the PritaRio assembly (PritaRio.csproj), because IRemoteCaller is internal.
using System.Threading;
using System.Threading.Tasks;

internal sealed class LicenseServerStandIn : IRemoteCaller
{
    public Task<IRequestContext> CallAsync(string name, object argument, CancellationToken cancellationToken)
    {
        var refusal = new FailureNotice();
        refusal.SetStatus(RequestStatus.Failure);
        refusal.SetMessage("The licence server is not available in this build; the request is refused.");
        return Task.FromResult<IRequestContext>(refusal);
    }
}
