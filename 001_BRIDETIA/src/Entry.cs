namespace BRIDETIA {
/// <summary>
/// One manifest file record: client-relative path, expected hash and size.
/// </summary>
public sealed class Entry { public string Path, Hash; public long Size; }
}
