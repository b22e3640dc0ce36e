/*
 * Runs the update helper's Program.RunAsync and checks the exit codes of its early refusals: bad
 * arguments, running outside the handoff folder, an unfinished install, and oversize input files.
 * The data-directory variable and the AppContext base directory are set per test and then
 * restored, which is why the collection runs without parallelism.
 */
using System.Text.Json;
using ZALDEREL.Checklist.Domain;
using ZALDEREL.Checklist.Infrastructure.Updates;

namespace ZALDEREL.Checklist.Tests;

/// <summary>
/// Disabling parallelization stops two tests from changing the process-wide variable and base
/// directory at the same time.
/// </summary>
[CollectionDefinition(nameof(UpdateHelperTests), DisableParallelization = true)]
public sealed class UpdateHelperCollection;

/// <summary>
/// The helper's early refusals through Program.RunAsync. The data-directory variable places the
/// product root in a temp folder, and the base directory is set to where the helper "runs" from,
/// with a policy that allows installing; both are process-wide, so these tests run alone.
/// </summary>
[Collection(nameof(UpdateHelperTests))]
public sealed class UpdateHelperTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("zalderel-helper-").FullName;
    /// <summary>
    /// The earlier value is saved so that Dispose can put it back.
    /// </summary>
    private readonly string? _dataDirectory = Environment.GetEnvironmentVariable(ProductProfiles.Current.DataDirectoryVariable);

    public UpdateHelperTests() => Environment.SetEnvironmentVariable(ProductProfiles.Current.DataDirectoryVariable, Path.Combine(_folder, "data"));

    [Theory]
    [InlineData]
    [InlineData("x")]
    [InlineData("8f5a3c2e-0b1d-4e6f-9a7b-2c3d4e5f6a7b")]
    public async Task WrongArgumentsExitWith20(params string[] args) => Assert.Equal(20, await RunFrom(Path.Combine(_folder, "app"), args));

    [Fact]
    public async Task OutsideItsHandoffFolderItExitsWith21() => Assert.Equal(21, await RunFrom(Path.Combine(_folder, "app"), Guid.NewGuid().ToString("N")));

    [Fact]
    public async Task AnUnfinishedUpdateExitsWith22()
    {
        var id = Guid.NewGuid().ToString("N");
        Directory.CreateDirectory(Path.GetDirectoryName(UpdateInstallBarrier.Marker)!);
        // A marker that is only waiting for the application to exit must not count as needing
        // recovery; only the Installing state below does.
        File.WriteAllText(UpdateInstallBarrier.Marker, """{"State":"WaitingForApplicationExit"}""");
        Assert.False(UpdateInstallBarrier.NeedsRecovery());
        File.WriteAllText(UpdateInstallBarrier.Marker, """{"State":"Installing","ReleaseId":"release-7","Version":"1.2.0.7"}""");

        Assert.Equal(22, await RunFrom(Handoff(id), id));
    }

    [Theory]
    [InlineData(131_073, 100)]
    [InlineData(100, 4_097)]
    public async Task OversizeFilesExitWith23(int manifestBytes, int requestBytes)
    {
        var id = Guid.NewGuid().ToString("N");
        Directory.CreateDirectory(Handoff(id));
        File.WriteAllBytes(Path.Combine(Handoff(id), "manifest.json"), new byte[manifestBytes]);
        File.WriteAllBytes(Path.Combine(Handoff(id), "request.json"), new byte[requestBytes]);

        Assert.Equal(23, await RunFrom(Handoff(id), id));
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable(ProductProfiles.Current.DataDirectoryVariable, _dataDirectory);
        Directory.Delete(_folder, recursive: true);
    }

    /// <summary>
    /// The folder under the packaged identity's product root, named by the id, where the helper
    /// expects to run.
    /// </summary>
    private static string Handoff(string id) => Path.Combine(PrivateUpdateStorage.ProductRoot(PackagedUpdatePolicy.Identity), "Handoffs", id);

    private static async Task<int> RunFrom(string baseDirectory, params string[] args)
    {
        using var signing = new UpdateSigning();
        var gate = signing.Gate();
        Directory.CreateDirectory(baseDirectory);
        // The policy written beside the helper carries the gate's manifest URI, channel,
        // architecture and keys, with the Production environment.
        File.WriteAllText(Path.Combine(baseDirectory, PackagedUpdatePolicy.FileName), JsonSerializer.Serialize(new
        {
            ManifestUri = gate.ManifestUri, gate.Channel, Environment = "Production", gate.Architecture, gate.PublicKeys
        }));
        // As the runtime gives it: with a trailing separator.
        AppContext.SetData("APP_CONTEXT_BASE_DIRECTORY", baseDirectory + Path.DirectorySeparatorChar);
        try
        {
            // Confirms the policy allows installing, so each exit code comes from the helper's own
            // checks and not from a refused policy.
            Assert.True(PackagedUpdatePolicy.Load().CanInstall);
            return await Program.RunAsync(args);
        }
        finally
        {
            // Cleared in finally so that a failing run does not leave the base directory changed
            // for later tests.
            AppContext.SetData("APP_CONTEXT_BASE_DIRECTORY", null);
        }
    }
}
