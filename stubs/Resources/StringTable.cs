// Stand-in for the program's hidden string table: its real texts are not part of this source, so
// each accessor that LicenseWindow calls returns an empty string.
namespace Resources
{
    public static class StringTable
    {
        public static string GetString13() => "";
        public static string GetString172() => "";
        public static string GetString177() => "";
    }
}
