/*
 * Abstracts joining several path segments into a single path string.
 */
namespace QuaneTia.CommonUtils.FileUtils
{
    public interface IFileUtil
    {
        string CombinePath(params string[] paths);
    }
}
