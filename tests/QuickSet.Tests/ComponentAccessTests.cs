/*
 * Checks that every concrete QuickSetComponent refuses to compute while no pass is held. It also
 * checks the release-policy check that can require an update. The policy test runs a tiny HTTP
 * server on loopback and points the QUICKSET_RELEASE_POLICY_URL variable at it. It then drives
 * ComponentReleasePolicy by setting its private static fields through reflection. The served
 * minimum is both remembered in memory and saved to a file under the application-data folder. The
 * test expects a higher minimum to raise RequirementChanged and block solving, and a lower one to
 * change nothing.
 */
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using QuickSet.Components;
using QuickSet.Runtime;
using Xunit;

namespace QuickSet.Tests;

public class ComponentAccessTests
{
    static readonly Type Policy = typeof(ComponentReleasePolicy);
    /// <summary>
    /// Writes a private static field of ComponentReleasePolicy by name, so the test can force a
    /// recheck and clear the remembered minimum.
    /// </summary>
    static void SetField(string name, object? value) => Policy.GetField(name, BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, value);
    static bool Running => (bool)Policy.GetField("running", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;

    // Collect and compute as the solver does: the solve goes through SolveInstance and its access check.
    static GH_Component SolveWithMesh(GH_Component component)
    {
        ((Param_Mesh)component.Params.Input[0]).SetPersistentData(MeshComponentTests.Cube());
        // Persistent data is only turned into volatile data by CollectData, and ComputeData then
        // runs the solve with its access check, as the solver would.
        component.ClearRuntimeMessages();
        component.CollectData();
        component.ComputeData();
        return component;
    }

    [Fact]
    public void LibraryLoadsAndEveryComponentIsRefusedWithoutAPass()
    {
        AccessPass.Forget();
        Assert.False(AccessPass.CanCompute(out var reason));
        Assert.Equal("QuickSet", new QuickSetComponentsInfo().Name);

        // Every non-abstract subclass is found by reflection, so a new component is covered
        // without editing this test.
        var types = typeof(QuickSetComponent).Assembly.GetTypes().Where(t => t.IsSubclassOf(typeof(QuickSetComponent)) && !t.IsAbstract).ToList();
        Assert.True(types.Count >= 6);
        foreach (var type in types)
        {
            var component = (GH_Component)Activator.CreateInstance(type)!;
            Assert.NotEmpty(component.Params.Input);
            Assert.NotEmpty(component.Params.Output);
            component.CollectData();
            component.ComputeData();
            // The refusal must be reported as an error carrying the same reason AccessPass gives,
            // and no output may receive data.
            Assert.Contains(reason, component.RuntimeMessages(GH_RuntimeMessageLevel.Error));
            Assert.All(component.Params.Output, o => Assert.Equal(0, o.VolatileData.DataCount));
        }

        var repair = SolveWithMesh(new RepairMeshComponent());
        Assert.Contains(reason, repair.RuntimeMessages(GH_RuntimeMessageLevel.Error));
        Assert.All(repair.Params.Output, o => Assert.Equal(0, o.VolatileData.DataCount));
    }

    [Fact]
    public void PolicyFromThisMachineIsReadRememberedAndRaised()
    {
        // Port 0 lets the OS pick a free port; the chosen port is read back from LocalEndpoint
        // below.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var served = "99.0.0";
        _ = Task.Run(async () =>
        {
            while (true)
            {
                // Each request is read once and answered with the current value of `served`, then
                // the connection closes. Changing `served` changes what the next check receives.
                using var client = await listener.AcceptTcpClientAsync();
                var stream = client.GetStream();
                await stream.ReadAsync(new byte[4096]);
                var body = "{\"minimumSupportedVersion\":\"" + served + "\"}";
                await stream.WriteAsync(Encoding.ASCII.GetBytes($"HTTP/1.1 200 OK\r\nContent-Type: application/json\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n{body}"));
            }
        });
        var saved = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "QuickSet", "minimum-component-version.txt");
        Environment.SetEnvironmentVariable("QUICKSET_RELEASE_POLICY_URL", $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/policy.json");
        var raised = new SemaphoreSlim(0);
        Action onChange = () => raised.Release();
        ComponentReleasePolicy.RequirementChanged += onChange;
        void Refresh()
        {
            // Waits up to 10 s for any check in flight to finish. It then moves nextCheck into the
            // past so RefreshIfNeeded fetches again, and waits for that fetch to end.
            SpinWait.SpinUntil(() => !Running, 10000);
            SetField("nextCheck", DateTime.MinValue);
            ComponentReleasePolicy.RefreshIfNeeded();
            SpinWait.SpinUntil(() => !Running, 10000);
        }
        try
        {
            Refresh();
            Assert.True(raised.Wait(5000));
            Assert.Equal("99.0.0", ComponentReleasePolicy.RequiredUpdate);
            Assert.Equal("99.0.0", ComponentReleasePolicy.ReadSaved(saved));
            var refused = SolveWithMesh(new RepairMeshComponent());
            // A minimum of 99.0.0 is above the running version, so solving is refused with an
            // update message instead of computing.
            Assert.Contains(refused.RuntimeMessages(GH_RuntimeMessageLevel.Error), m => m.StartsWith("Update QuickSet to 99.0.0"));

            served = "2.0.0"; // a lower minimum never lowers the remembered one
            Refresh();
            // No event within 200 ms: serving 2.0.0 after 99.0.0 leaves the higher remembered
            // minimum in place.
            Assert.False(raised.Wait(200));
            Assert.Equal("99.0.0", ComponentReleasePolicy.RequiredUpdate);
        }
        finally
        {
            ComponentReleasePolicy.RequirementChanged -= onChange;
            Environment.SetEnvironmentVariable("QUICKSET_RELEASE_POLICY_URL", null);
            // Clears the remembered minimum and the saved file so later tests start with no
            // requirement.
            SetField("minimum", null);
            File.Delete(saved);
            listener.Stop();
        }
    }

    [Fact]
    public void VersionsCompareReleaseAbovePrereleaseAndNumbersBelowText()
    {
        // Release ranks above its prerelease. Numeric identifiers compare as numbers (2 < 10), a
        // number ranks below text, and a shorter prerelease ranks below a longer one with the same
        // start.
        Assert.True(ComponentReleasePolicy.Compare("1.2.0", "1.2.0-beta") > 0);
        Assert.True(ComponentReleasePolicy.Compare("1.2.0-beta.2", "1.2.0-beta.10") < 0);
        Assert.True(ComponentReleasePolicy.Compare("1.2.0-1", "1.2.0-alpha") < 0);
        Assert.True(ComponentReleasePolicy.Compare("1.2.0-alpha", "1.2.0-alpha.1") < 0);
        Assert.True(ComponentReleasePolicy.Compare("1.10.0", "1.9.9") > 0);
        Assert.Equal("2.0.0", ComponentReleasePolicy.HighestMinimum("2.0.0", "1.5.0"));
        Assert.Equal("2.1.0", ComponentReleasePolicy.HighestMinimum("2.0.0", "2.1.0"));
    }
}
