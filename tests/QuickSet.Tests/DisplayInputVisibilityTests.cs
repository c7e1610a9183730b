using QuickSet.Runtime;
using Rhino;
using Rhino.Geometry;
using Xunit;

namespace QuickSet.Tests;

public class DisplayInputVisibilityTests
{
    [Fact]
    public void AutoHide_HidesSources_PerInputHide_Read_AndReleaseShowsUnlessKeptHidden()
    {
        var doc = RhinoDoc.Create(null);
        Guid a = doc.Objects.Add(new Point(new Point3d(0, 0, 0))), b = doc.Objects.Add(new Point(new Point3d(1, 0, 0)));
        Guid first = Guid.NewGuid(), second = Guid.NewGuid();
        var sources = new Dictionary<Guid, List<Guid>> { [first] = new() { a }, [second] = new() { b } };
        bool Hidden(Guid id) => doc.Objects.FindId(id).IsHidden;

        var visibility = new InputGeometryVisibility(doc, () => sources);
        visibility.Initialize(autoHide: true);
        Assert.True(Hidden(a) && Hidden(b));
        Assert.Equal((1, 1), visibility.Read(first));
        Assert.Equal((0, 0), visibility.Read(Guid.NewGuid()));

        visibility.SetAutoHide(false);
        Assert.False(Hidden(a) || Hidden(b));
        visibility.SetInputHidden(second, true);
        Assert.True(Hidden(b));
        Assert.False(Hidden(a));
        Assert.Equal((1, 1), visibility.Read(second));

        // An input released from the script shows its objects again.
        sources.Remove(second);
        visibility.SyncReferences();
        Assert.False(Hidden(b));

        // Unless they are to stay hidden on release.
        visibility.SetInputHidden(first, true);
        visibility.KeepHiddenOnRelease = true;
        visibility.Dispose();
        Assert.True(Hidden(a));
    }
}
