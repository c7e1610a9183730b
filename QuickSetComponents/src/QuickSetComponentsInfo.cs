/*
 * Supplies Grasshopper with the plugin's name, description, author details, assembly identifier
 * and version. The version reported is the assembly's numeric version, not the informational
 * version that ComponentReleasePolicy compares.
 */
using System;
using System.Drawing;
using Grasshopper.Kernel;

namespace QuickSet.Components;

public sealed class QuickSetComponentsInfo : GH_AssemblyInfo
{
    public override string Name => "QuickSet";
    public override Bitmap? Icon => null;
    public override string Description => "Components used by QuickSet scripts, from talroLin.";
    public override Guid Id => new("7B4F3E52-9C1D-4A88-9E6B-2F0A5D71C4E3");
    public override string AuthorName => "talroLin";
    public override string AuthorContact => "https://plugin-vendor.example";
    public override string AssemblyVersion => GetType().Assembly.GetName().Version.ToString();
}
