/*
 * Builds a database file path in a Library/Databases folder beside the personal folder and creates
 * that folder first if needed; for "a.db3" the result is Personal/../Library/Databases/a.db3.
 */
using System;
using System.IO;
using Liveborn.Models.Db;

[assembly: Xamarin.Forms.Dependency(typeof(Liveborn.Droid.DependencyService.SqlliteFileHelper))]
namespace Liveborn.Droid.DependencyService
{
    public class SqlliteFileHelper : ISqlliteFileHelper
    {
        public string GetLocalFilePath(string filename)
        {
            string docFolder = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            string libFolder = Path.Combine(docFolder, "..", "Library", "Databases");

            if (!Directory.Exists(libFolder))
            {
                Directory.CreateDirectory(libFolder);
            }

            return Path.Combine(libFolder, filename);
        }
    }
}
