/*
 * One numbered chunk of a MultiPartFile, stored as a SimpleFile whose Content holds that chunk's
 * bytes.
 */
using DevExpress.Utils;
using DevExpress.Xpo;

namespace Lanlario.Repository {
    /// <summary>
    /// ParentTable mapping keeps parts in the SimpleFile table; Index fixes the order in which
    /// MultiPartFile.SaveToStream joins the chunks back together.
    /// </summary>
    [DeferredDeletion(false), MapInheritance(MapInheritanceType.ParentTable)]
    public class FilePart : SimpleFile {
        int index;
        MultiPartFile multiPartFile;
        [Association("MultiPartFile-FileParts")]
        public MultiPartFile MultiPartFile {
            get => multiPartFile;
            set => SetPropertyValue(nameof(MultiPartFile), ref multiPartFile, value);
        }

        public int Index
        {
            get => index;
            set => SetPropertyValue(nameof(Index), ref index, value);
        }

        public FilePart(Session session) : base(session) { }
    }
}
