/*
 * Describes an opened keystore file and its entries.
 */
namespace AndroidKeystoreManager.Core;

public sealed record KeystoreInfo(
    string Path,
    KeystoreType Type,
    bool IsReadOnly,
    IReadOnlyList<KeystoreEntry> Entries,
    bool HasUnsavedChanges = false)
{
    /// <summary>
    /// Last path segment, so /keys/app.jks gives app.jks.
    /// </summary>
    public string FileName => System.IO.Path.GetFileName(Path);
}
