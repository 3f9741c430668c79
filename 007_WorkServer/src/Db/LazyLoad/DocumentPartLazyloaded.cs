/*
 * Wraps a copy of a DocumentPart so that its owning Document is fetched through DocumentAction.Get
 * on first use and then cached. It gives IStorablePart callers that document's storage name.
 */
using StorageBase.Db;
using WorkServer.Db.Action;
using WorkServer.Db.Model;

namespace WorkServer.Db.LazyLoad
{
    public class DocumentPartLazyloaded : DocumentPart, IStorablePart
    {
        protected Document _Document;


        public DocumentPartLazyloaded(DocumentPart part, Document doc = null)
            : base(part)
        {
            _Document = doc;
        }

        public Document Document 
        {
            get
            {
                // Only a non-null result is cached, so a lookup that returns null is repeated on
                // the next access.
                if (_Document == null)
                {
                    _Document = DocumentAction.Get(this.Document_Id);
                }
                return _Document;
            }
        }

        public string GetStorageName()
        {
            return this.Document.GetStorageName();
        }
    }
}
