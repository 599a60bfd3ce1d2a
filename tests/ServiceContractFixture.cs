using WELDETEC.Soft32Updater.WebFramework.Soft32WcfService;
using Xunit;

[assembly: AssemblyFixture(typeof(ServiceContractFixture))]

/// <summary>
/// Makes one service client before any test runs. Mono finds the config's contract name by scanning the types of
/// every loaded assembly, and that scan throws once TrayTests has loaded the tray program, whose WPF types don't load
/// here; a name found before that is kept, so the service tests pass whichever class runs first.
/// </summary>
public sealed class ServiceContractFixture
{
    public ServiceContractFixture() => new ServiceClient().Abort();
}
