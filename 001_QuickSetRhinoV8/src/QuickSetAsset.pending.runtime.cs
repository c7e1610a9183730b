// Pending copy of QuickSetAsset (declared in jalletor/main/rhino/QuickSet/QuickSetPlugin.cs, which the panel stream brings
// into the build): here only so that ScriptParser builds before it; delete this file once QuickSetPlugin.cs is compiled.
namespace QuickSet
{
  public class QuickSetAsset {
    public string id { get; set; }
    public string title { get; set; }
    public string category { get; set; }
    public string author { get; set; }
    public bool isLocal { get; set; }
    public string description { get; set; }
    public string path { get; set; }
    public string fileName { get; set; }
    public string folder { get; set; }
    public string thumbnailUrl { get; set; }
  }
}
