/*
 * Copies a Rhino display material's colours, transparency, shine and textures onto a document
 * Material, clamping the scalar values to the range that Material expects.
 */
using System;
using Rhino.Display;
using Rhino.DocObjects;

namespace QuickSet.Runtime
{
    internal static class PreviewMaterialConversion
    {
        internal static void CopyTo(DisplayMaterial source, Material target)
        {
            target.DiffuseColor = source.Diffuse;
            target.SpecularColor = source.Specular;
            target.EmissionColor = source.Emission;
            target.TransparentColor = source.Diffuse;
            target.Transparency = Math.Clamp(source.Transparency, 0.0, 1.0);
            // Display shine runs from 0 to 1 and is scaled to Material's range. For example, 0.5
            // gives half of MaxShine.
            target.Shine = Math.Clamp(source.Shine, 0.0, 1.0) * Material.MaxShine;

            var bitmap = source.GetBitmapTexture(true);
            // Each texture is set only when the source has one; otherwise the target keeps what it
            // had.
            if (bitmap is not null) target.SetBitmapTexture(bitmap);
            var bump = source.GetBumpTexture(true);
            if (bump is not null) target.SetBumpTexture(bump);
            var environment = source.GetEnvironmentTexture(true);
            if (environment is not null) target.SetEnvironmentTexture(environment);
            var transparency = source.GetTransparencyTexture(true);
            if (transparency is not null) target.SetTransparencyTexture(transparency);
        }
    }
}
