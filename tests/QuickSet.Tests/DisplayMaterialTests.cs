/*
 * Checks how preview materials become Rhino materials. The internal
 * PreviewMaterialConversion.CopyTo is reached by reflection to check which display-material values
 * land on a Material. InstallBeside loads .rmtl files from the script's folder into the document,
 * once each.
 */
using System.Drawing;
using System.Reflection;
using QuickSet.Runtime;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Xunit;

namespace QuickSet.Tests;

public class DisplayMaterialTests
{
    [Fact]
    public void PreviewMaterialConversion_CopiesColoursTransparencyAndShine()
    {
        var copyTo = typeof(ScriptMaterials).Assembly.GetType("QuickSet.Runtime.PreviewMaterialConversion")!
            .GetMethod("CopyTo", BindingFlags.Static | BindingFlags.NonPublic)!;
        // A transparency of 1.5 is given, so the 1.0 expected below shows the value is held to at
        // most 1.
        var source = new DisplayMaterial(Color.FromArgb(200, 10, 20), 1.5) { Specular = Color.Yellow, Emission = Color.Navy, Shine = 0.5 };
        var target = new Material();
        copyTo.Invoke(null, new object[] { source, target });

        Assert.Equal(source.Diffuse, target.DiffuseColor);
        Assert.Equal(source.Diffuse, target.TransparentColor);
        Assert.Equal(Color.Yellow, target.SpecularColor);
        Assert.Equal(Color.Navy, target.EmissionColor);
        Assert.Equal(1.0, target.Transparency);
        // Shine is stored as a fraction, so 0.5 becomes half of Material.MaxShine.
        Assert.Equal(0.5 * Material.MaxShine, target.Shine);
    }

    [Fact]
    public void InstallBeside_AddsEachMaterialOnce_NamedWithoutTheCopySuffix()
    {
        var doc = RhinoDoc.Create(null);
        var folder = Directory.CreateTempSubdirectory().FullName;
        var script = Path.Combine(folder, "Tower.gh");
        File.WriteAllText(script, "");
        // The " (1)" copy suffix is dropped from the installed name, giving "Brick".
        File.WriteAllText(Path.Combine(folder, "Brick (1).rmtl"), "<xml><material name=\"Brick (1)\"><parameters><diffuse>0.5,0.25,0,1</diffuse></parameters></material></xml>");
        File.WriteAllText(Path.Combine(folder, "Glass.rmtl"), "<xml><material name=\"Glass\"><color>#20A0FF</color></material></xml>");
        // An environment file holds no material, so only two of the three files are installed.
        File.WriteAllText(Path.Combine(folder, "Sky.rmtl"), "<xml><environment name=\"Sky\" /></xml>");

        Assert.Equal(2, ScriptMaterials.InstallBeside(script));
        Assert.Equal(new[] { "Brick", "Glass" }, doc.RenderMaterials.Select(m => m.Name).OrderBy(n => n));
        // A second call finds both names already present and adds nothing.
        Assert.Equal(0, ScriptMaterials.InstallBeside(script));
        Assert.Equal(2, doc.RenderMaterials.Count);
    }
}
