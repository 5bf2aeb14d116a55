/*
 * Checks write access by creating the directory if it is absent, then creating a randomly named
 * file that is deleted on close. Any exception, including a failure to create the directory,
 * returns false.
 */
namespace Agent.Common.Helpers;

public static class FileSystemAccessHelper
{
    /// <summary>
    /// Проверяет возможность записи в каталог
    /// </summary>
    /// <param name="dirPath">Путь до каталога</param>
    public static bool CheckIfDirectoryWritable(string dirPath)
    {
        try
        {
            if (!Directory.Exists(dirPath)) Directory.CreateDirectory(dirPath);

            using (File.Create(
                       Path.Combine(dirPath, Path.GetRandomFileName()),
                       1,
                       FileOptions.DeleteOnClose))
            {
                return true;
            }
        }
        catch
        {
            return false;
        }
    }
}
