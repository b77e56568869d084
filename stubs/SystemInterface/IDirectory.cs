// Stand-in for SystemInterface's IDirectory (a wrapper over System.IO.Directory that MAPS hands to plug-ins).
namespace SystemInterface.IO
{
    public interface IDirectory
    {
        bool Exists(string path);
    }

    public class DirectoryWrap : IDirectory
    {
        public bool Exists(string path) => System.IO.Directory.Exists(path);
    }
}
