// Stand-in for the Forms9Patch package (NuGet does not serve it here): a Xamarin.Forms label with
// the two members the app sets. Without a renderer the text is not shrunk to fit.
namespace Forms9Patch
{
    public enum AutoFit
    {
        None,
        Width,
        Lines
    }

    public class Label : Xamarin.Forms.Label
    {
        public int Lines { get; set; }
        public AutoFit AutoFit { get; set; }
    }
}
