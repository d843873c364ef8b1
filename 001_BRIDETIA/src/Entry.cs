namespace BRIDETIA {
/// <summary>
/// One manifest file record: client-relative path, expected hash and size.
/// </summary>
public sealed class Entry { public string Path, Hash; public long Size; }
/// <summary>
/// The update check's manifest.json: the client version and its file records.
/// </summary>
public sealed class Manifest { public string Version; public System.Collections.Generic.List<Entry> Files; }
}
