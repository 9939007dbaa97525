namespace Liveborn.Models.Db
{
    /// <summary>
    /// Platform service giving the full path of a database file in the app's storage.
    /// </summary>
    public interface ISqlliteFileHelper
    {
        string GetLocalFilePath(string filename);
    }
}
