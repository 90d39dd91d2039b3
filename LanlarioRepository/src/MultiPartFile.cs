/*
 * Stores a file as ordered FilePart records so that no single record holds the whole content, and
 * rebuilds it on demand. LoadFromStream clears existing parts, reads the whole stream into memory,
 * cuts it into chunks of MegaByteSize times MegaByte bytes and adds each as a FilePart with its
 * position in Index. SaveToStream orders the parts by Index, concatenates their Content and writes
 * Size bytes to the target stream. The parts are an aggregated association, so they belong to this
 * object.
 */
using DevExpress.Utils;
using DevExpress.Xpo;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace Lanlario.Repository {

    [DeferredDeletion(false)]
    public class MultiPartFile : LanlarioRepositoryBaseObject {
        private int megaByteSize;
        private int size;
        private string fileName;
        /// <summary>
        /// One unit is 1,024,000 bytes; with the default MegaByteSize of 5 each chunk is 5,120,000
        /// bytes.
        /// </summary>
        public const int MegaByte = 1024000;
        public MultiPartFile(Session session) : base(session) { }
        public override void AfterConstruction() {
            base.AfterConstruction();
            this.MegaByteSize = 5;
        }
        public int MegaByteSize
        {
            get => megaByteSize;
            set => SetPropertyValue(nameof(MegaByteSize), ref megaByteSize, value);
        }
        /// <summary>
        /// Copies the arrays end to end into one buffer sized to their total length.
        /// </summary>
        static byte[] Combine(params byte[][] arrays) {
            byte[] rv = new byte[arrays.Sum(a => a.Length)];
            int offset = 0;
            foreach (byte[] array in arrays) {
                System.Buffer.BlockCopy(array, 0, rv, offset, array.Length);
                offset += array.Length;
            }
            return rv;
        }
        /// <summary>
        /// The do-while yields at least one array, so an empty source gives a single empty chunk;
        /// the last chunk holds the remainder, e.g. 12,000,000 bytes in 5,120,000-byte ranges gives
        /// 5,120,000, 5,120,000 and 1,760,000.
        /// </summary>
        IEnumerable<T[]> SplitArray<T>(T[] sourceArray, int rangeLength) {
            int startIndex = 0;
            do {
                T[] result = new T[Math.Min(rangeLength, sourceArray.Length - startIndex)];
                Array.Copy(sourceArray, startIndex, result, 0, result.Length);
                startIndex += rangeLength;
                yield return result;
            } while(startIndex < sourceArray.Length);
        }
        public void LoadFromStream(string fileName, Stream stream) {
            // Clearing first deletes parts from an earlier load so old chunks are not mixed with
            // the new ones.
            this.Clear();
            Guard.ArgumentNotNull(stream, nameof(stream));
            FileName = fileName;
            byte[] buffer = new byte[stream.Length];
            Size = buffer.Length;
            stream.ReadExactly(buffer, 0, buffer.Length);
            var chunks = SplitArray(buffer, MegaByteSize * MegaByte);
            int partIndex = 0;
            foreach(var chunk in chunks) {
                FilePart filePart = new FilePart(Session) { Index = partIndex };
                filePart.Content = chunk;
                // Parts are named like "report.zip - 0", "report.zip - 1", matching their Index.
                filePart.FileName = string.Format("{0} - {1}",fileName, partIndex);
                this.FileParts.Add(filePart);
                partIndex++;
            }
        }
        [Size(100)]
        public string FileName
        {
            get => fileName;
            set => SetPropertyValue(nameof(FileName), ref fileName, value);
        }
        public int Size
        {
            get => size;
            set => SetPropertyValue(nameof(Size), ref size, value);
        }
        public void SaveToStream(Stream stream) {
            
            var buffer = new List<byte[]>();
            foreach(var item in this.FileParts.OrderBy(x => x.Index)) {
                buffer.Add(item.Content);
            }
            var fileBuffer =  Combine(buffer.ToArray());
            
            if(fileBuffer != null) {
                stream.Write(fileBuffer, 0, Size);
            }
            stream.Flush();
        }
        public void Clear() {
            if(FileParts.Count > 0) { 
            Session.Delete(FileParts);
            }
            Size = 0;
            FileName = string.Empty;
        }
        [Association("MultiPartFile-FileParts"), Aggregated]
        public XPCollection<FilePart> FileParts => GetCollection<FilePart>(nameof(FileParts));
    }
}
