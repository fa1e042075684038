/*
 * Maps a file name to a path in the local application-data folder, and the Dependency attribute
 * registers FileHelper with DependencyService.
 */
using System;
using System.IO;
using Xamarin.Forms;

[assembly: Dependency(typeof(BelbeNia.FileHelper))]
namespace BelbeNia
{
    public interface IFileHelper
    {
        string GetLocalFilePath(string filename);
    }

    /// <summary>
    /// Keeps the database in the application's local data folder.
    /// </summary>
    public class FileHelper : IFileHelper
    {
        public string GetLocalFilePath(string filename)
        {
            string path = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // Creates the folder on first use, so the caller can open the file there straight
            // away.
            Directory.CreateDirectory(path);
            return Path.Combine(path, filename);
        }
    }
}
