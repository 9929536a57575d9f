namespace MdxCheck
{
    internal sealed class RefHit
    {
        public string Path = "";
        public string Source = "";
        public RefHit(string p, string s) { Path = p; Source = s; }
    }
}
