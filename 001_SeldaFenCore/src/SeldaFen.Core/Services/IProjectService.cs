/*
 * Reads and writes MapProject files; Extension gives their file extension.
 */
using SeldaFen.Core.Models;

namespace SeldaFen.Core.Services
{
    public interface IProjectService
    {
        string Extension { get; }
        void Save(MapProject project, string path);
        MapProject Load(string path);
    }
}
