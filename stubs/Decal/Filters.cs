// Stand-in for Decal's file filter (Decal.Filters): not the real Decal. It serves the game's cell and
// portal files from a folder, one file per id (cell/XXXXXXXX and portal/XXXXXXXX, the id in hex), as
// DatWriter writes them.
using System.IO;

namespace Decal.Filters {
    public class FileService {
        // Host side: the folder the host was started on.
        public string Folder { get; set; }

        public byte[] GetCellFile(int id) {
            return Read("cell", id);
        }

        public byte[] GetPortalFile(int id) {
            return Read("portal", id);
        }

        private byte[] Read(string kind, int id) {
            string path = Path.Combine(Path.Combine(Folder, kind), id.ToString("X8"));
            return File.Exists(path) ? File.ReadAllBytes(path) : null;
        }
    }
}
