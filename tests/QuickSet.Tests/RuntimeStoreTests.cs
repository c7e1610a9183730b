/*
 * Checks two bake helpers: DeleteAfterSuccessfulBake must remove only unprotected input objects,
 * and only for the argument combination this test treats as a complete bake, and
 * QuickSetBakeMeshing turns a quality name into meshing parameters.
 */
using QuickSet.Runtime;
using Rhino;
using Rhino.DocObjects;
using Xunit;

namespace QuickSet.Tests;

public class RuntimeStoreTests
{
    [Fact]
    public void BakeCleanupDeletesUnprotectedInputsOnlyAfterACompleteBake()
    {
        // Sets up each protection case: a directly locked object, an object on a child of a locked
        // layer, an object on a reference layer, and one plain object on layer 0.
        var doc = RhinoDoc.Create(null);
        var locked = doc.Layers.Add(new Layer { Name = "Locked", IsLocked = true });
        var child = doc.Layers.Add(new Layer { Name = "Child", ParentLayerId = doc.Layers[locked].Id });
        var linked = doc.Layers.Add(new Layer { Name = "Linked", IsReference = true });
        Guid On(int layer) => doc.Objects.Add(RuntimeScript.Triangle(1), new ObjectAttributes { LayerIndex = layer });
        var free = On(0);
        var lockedObject = On(0);
        doc.Objects.Lock(lockedObject, true);
        var inputs = new[] { free, lockedObject, On(child), On(linked) };
        var baked = new[] { On(0) };

        // Each of these three calls must delete nothing: trailing arguments 1, 1; trailing
        // arguments 2, 0 with one baked id; and a baked id that is not in the document.
        Assert.Equal(0, BakeInputCleanup.DeleteAfterSuccessfulBake(doc, inputs, baked, 1, 1));
        Assert.Equal(0, BakeInputCleanup.DeleteAfterSuccessfulBake(doc, inputs, baked, 2, 0));
        Assert.Equal(0, BakeInputCleanup.DeleteAfterSuccessfulBake(doc, inputs, new[] { Guid.NewGuid() }, 1, 0));
        Assert.All(inputs, id => Assert.NotNull(doc.Objects.FindId(id)));

        // Only the free object is removed; the baked object stays even though it is also passed in
        // the inputs list.
        Assert.Equal(1, BakeInputCleanup.DeleteAfterSuccessfulBake(doc, inputs.Concat(baked), baked, 1, 0));
        Assert.Null(doc.Objects.FindId(free));
        Assert.All(inputs.Skip(1).Concat(baked), id => Assert.NotNull(doc.Objects.FindId(id)));
        // The child layer must still sit under Locked after the cleanup.
        Assert.Equal("Locked::Child", doc.Layers[child].FullPath);
    }

    [Fact]
    public void BakeMeshQualityNamesTheMeshingParameters()
    {
        // Normalize lowercases the name and maps null to default, and Create returns null for
        // default.
        Assert.Equal(("fine", "default", "default"), (QuickSetBakeMeshing.Normalize("fine"), QuickSetBakeMeshing.Normalize("Fine"), QuickSetBakeMeshing.Normalize(null)));
        Assert.Null(QuickSetBakeMeshing.Create("default"));
        Assert.False(QuickSetBakeMeshing.Create("medium").SimplePlanes);
        Assert.True(QuickSetBakeMeshing.Create("fast").Density < QuickSetBakeMeshing.Create("fine").Density);
    }
}
