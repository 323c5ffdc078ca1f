/*
 * Key, section and the server's serialized value, which ServerConfiguration syncs by name.
 */
namespace soldavex.ValheimMods {
	public class DelegatedConfigEntryBase {
		public string Name = null;
		public string Section = null;
		public string ServerValue = null;
	}
}
