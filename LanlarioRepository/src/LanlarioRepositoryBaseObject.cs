using DevExpress.Xpo;

namespace Lanlario.Repository {
    /// <summary>
    /// The common base of the repository's persistent classes. It has no table of its own.
    /// </summary>
    [NonPersistent]
    public abstract class LanlarioRepositoryBaseObject : XPObject {
        protected LanlarioRepositoryBaseObject(Session session) : base(session) { }
        protected LanlarioRepositoryBaseObject() { }
    }
}
