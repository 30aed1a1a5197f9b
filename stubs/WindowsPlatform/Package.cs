// Stand-in for the Windows package identity API (Windows.ApplicationModel.Package). The app runs
// here as an unpackaged install, where Windows throws when Package.Current is read.
namespace Windows.ApplicationModel
{
    public sealed class Package
    {
        private Package() { }

        public static Package Current =>
            throw new InvalidOperationException("The process has no package identity.");
    }
}
