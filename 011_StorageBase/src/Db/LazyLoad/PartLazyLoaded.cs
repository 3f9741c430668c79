using StorageBase.Db.Action;
using StorageBase.Db.Model;

namespace StorageBase.Db.LazyLoad
{
    /// <summary>
    /// A part whose file is loaded on first use. In storage, the file's id names the container
    /// and the part's id the blob.
    /// </summary>
    public class PartLazyLoaded : Part, IStorablePart
    {
        private FileLazyLoaded _file;

        public PartLazyLoaded(Part copy) : base(copy) { }

        public PartLazyLoaded(Part copy, FileLazyLoaded file) : base(copy)
        {
            _file = file;
        }

        public FileLazyLoaded File
        {
            get
            {
                if (_file == null)
                    _file = new FileLazyLoaded(FileAction.Get(File_Id));
                return _file;
            }
        }

        public string GetStorageName()
        {
            return File_Id.ToString();
        }

        public string GetNameInStorage()
        {
            return Id.ToString();
        }
    }
}
