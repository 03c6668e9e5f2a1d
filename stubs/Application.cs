// A plain stand-in for the Unity engine, which this machine cannot have: it holds only the one
// engine member that LargeFileDownloader reads, so the library builds and runs outside Unity.
namespace UnityEngine
{
    public static class Application
    {
        /// <summary>
        /// A writable per-user folder, created when it is first read, as Unity's is.
        /// </summary>
        public static string persistentDataPath
        {
            get
            {
                string path = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "LargeFileDownloader");
                System.IO.Directory.CreateDirectory(path);
                return path;
            }
        }
    }
}
