/*
 * Supplies the library's build version as a single constant string.
 */
namespace datalib.version {
    public static class StaticVersion {
        public const string Version = "23.25.353.1349";
    }
}
