/*
 * Holds one game version entry and its display text.
 */
namespace FendaNix.Core {
    public sealed class VersionInfo {
        public string Id;
        public string Type;
        public string Url;
        public bool   Installed;
        public override string ToString() {
            // Id "b1" of type "snapshot" shows as "b1  ·  snapshot"; a release shows just its id.
            return Id + (Type == "release" ? "" : "  ·  " + Type);
        }
    }
}
