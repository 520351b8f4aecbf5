/*
 * Builds file-backed data contexts for data.json inside the folder given at construction, and each
 * GetDataContext call returns a new FileDataContext.
 */
using System.IO;
using Brarovo.Front.Api.Arrivals.Log;

namespace Brarovo.Front.Api.Arrivals.Storage
{
    public class DataContextFactory
    {
        public const string FileName = "data.json";
        private readonly string fileFolder;

        public DataContextFactory(string fileFolder)
        {
            this.fileFolder = fileFolder;
        }

        public IDataContext GetDataContext()
        {
            return new FileDataContext(Path.Combine(fileFolder, FileName));
        }
    }
}
