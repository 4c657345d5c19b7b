/*
 * Declares registry operations on paths: listing, adding and removing subkeys, checking whether a
 * key exists (optionally for writing), and combining path parts.
 */
namespace QuaneTia.CommonUtils.RegistryUtils
{
    public interface IRegistryAccess
{
    string[] GetSubKeys(string registryPath);
    void AddSubKey(string registryPath, string subKeyName);
    void RemoveSubKey(string registryPath, string subKeyName);
    bool KeyExists(string path, bool isWritable = false);
    string CombinePath(params string[] paths);
}
}
