using System;
using System.IO;
using System.Linq;
using DevExpress.Xpo;
using Lanlario.Repository;
using Xunit;

namespace LanlarioTests {
    public class FileTests {
        /// <summary>
        /// All tests in the class share one store file.
        /// </summary>
        static readonly string store = "XpoProvider=InMemoryDataStore;Data Source=" + RemoteTests.TempFile(".xml");
        static Session NewSession() => new Session(XpoDefault.GetConnectionProvider(store));
        static byte[] Bytes(int length) {
            var bytes = new byte[length];
            // Seeding with the length means the same length always gives the same bytes.
            new Random(length).NextBytes(bytes);
            return bytes;
        }
        /// <summary>Gives at most 1,000 bytes a read, as a network stream may.</summary>
        class SlowStream : MemoryStream {
            public SlowStream(byte[] bytes) : base(bytes) { }
            public override int Read(byte[] buffer, int offset, int count) => base.Read(buffer, offset, Math.Min(count, 1000));
            public override int Read(Span<byte> buffer) => base.Read(buffer[..Math.Min(buffer.Length, 1000)]);
        }

        [Fact]
        public void SimpleFileKeepsAFileInOneRecord() {
            byte[] bytes = Bytes(5000);
            Session session = NewSession();
            var file = new SimpleFile(session);
            // With 5,000 bytes and reads of at most 1,000, loading must keep reading until the end
            // rather than trusting a single Read.
            file.LoadFromStream("a.bin", new SlowStream(bytes));
            session.CommitChanges();

            // A new session reads the row back from the file instead of from the first session's
            // objects.
            var loaded = NewSession().GetObjectByKey(typeof(SimpleFile), file.Oid) as SimpleFile;
            Assert.Equal(("a.bin", 5000), (loaded.FileName, loaded.Size));
            var output = new MemoryStream();
            loaded.SaveToStream(output);
            Assert.Equal(bytes, output.ToArray());
            loaded.Clear();
            // Clear leaves FileName empty, not null.
            Assert.Equal((null, 0, ""), (loaded.Content, loaded.Size, loaded.FileName));
        }

        [Fact]
        public void MultiPartFileSplitsAndJoinsByIndex() {
            byte[] bytes = Bytes(2500000);
            Session session = NewSession();
            // With MegaByteSize 1, each part holds MegaByte bytes. The sizes below make MegaByte
            // 1,024,000, since 2,500,000 = 2 × 1,024,000 + 452,000.
            var file = new MultiPartFile(session) { MegaByteSize = 1 };
            file.LoadFromStream("NAME", new SlowStream(bytes));
            // Ordering by Index makes the check independent of the collection's order.
            var parts = file.FileParts.OrderBy(p => p.Index).ToList();
            Assert.Equal(new[] { MultiPartFile.MegaByte, MultiPartFile.MegaByte, 452000 }, parts.Select(p => p.Size));
            Assert.Equal(new[] { "NAME - 0", "NAME - 1", "NAME - 2" }, parts.Select(p => p.FileName));
            session.CommitChanges();

            Session reader = NewSession();
            var loaded = (MultiPartFile)reader.GetObjectByKey(typeof(MultiPartFile), file.Oid);
            var output = new MemoryStream();
            loaded.SaveToStream(output);
            Assert.Equal(bytes, output.ToArray());

            // Loading again into a stored file must replace its parts, leaving one part in the
            // store instead of four.
            loaded.LoadFromStream("NEW", new MemoryStream(Bytes(10)));
            reader.CommitChanges();
            Assert.Equal(new[] { "NEW - 0" }, NewSession().GetObjects(typeof(FilePart), null).Cast<FilePart>().Select(p => p.FileName));
        }
    }
}
