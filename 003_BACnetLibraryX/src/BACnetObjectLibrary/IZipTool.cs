using System.Collections.Generic;

namespace SolreZo.BACnet.BACnetObjectLibrary
{
    /// <summary>
    /// Archive tool handed in by the caller for backups to and restores from archives
    /// </summary>
    public interface IZipTool
    {
        bool ZipFolder(string folder, string archiveFile, string password);

        bool ZipFiles(string archiveFile, List<string> files, string password);

        bool UnzipFiles(string archiveFile, string destinationFolder, string password);

        bool UnzipFolder(string archiveFile, string destinationFolder, string password);
    }
}
