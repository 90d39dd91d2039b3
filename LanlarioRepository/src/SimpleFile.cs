using DevExpress.Utils;
using DevExpress.Xpo;
using DevExpress.Xpo.Metadata;
using System.ComponentModel;
using System.IO;

namespace Lanlario.Repository {
    /// <summary>
    /// Defines a file that can be represented as a database field.
    /// </summary>
    /// <remarks>Can be used to store archives and images.</remarks>
    [DeferredDeletion(false), DefaultProperty(nameof(FileName))]
    public class SimpleFile : LanlarioRepositoryBaseObject 
    {
        /// <summary>
        /// Stored straight from the field because Size has no setter. Only Content's setter changes
        /// it.
        /// </summary>
        [Persistent]
        int size;

        /// <summary>
        /// Starts empty, so IsEmpty is true until a name is set.
        /// </summary>
        string fileName = "";

        /// <summary>
        /// Initializes a new instance of the <see cref="SimpleFile" /> class with specific settings.
        /// </summary>
        /// <param name="session">A <see cref="Session" /> object.</param>
        public SimpleFile(Session session) : base(session) { }

        /// <summary>
        /// Reads a storable object from a stream.
        /// </summary>
        /// <param name="fileName">A <see cref="System.String" /> value that specifies the file name.</param>
        /// <param name="stream">A <see cref="System.IO.Stream" /> value that specifies the stream to read the binary representation of the object to be stored from.</param>
        public virtual void LoadFromStream(string fileName, Stream stream) {
            Guard.ArgumentNotNull(stream, nameof(stream));
            this.FileName = fileName;
            byte[] buffer = new byte[stream.Length];
            stream.ReadExactly(buffer, 0, buffer.Length);
            this.Content = buffer;
        }

        /// <summary>
        /// Writes a storable object to a stream.
        /// </summary>
        /// <param name="stream">A <see cref="System.IO.Stream" /> value that specifies the stream to write the binary representation of the stored object to.</param>
        public virtual void SaveToStream(Stream stream) {
            if (Content != null) {
                // Size always equals the length of the last array given to Content, or 0 for null.
                stream.Write(Content, 0, Size);
            }
            stream.Flush();
        }

        /// <summary>
        /// Resets the file data.
        /// </summary>
        public void Clear() {
            // Setting Content to null also resets Size to 0.
            Content = null;
            FileName = string.Empty;
        }

        /// <summary>
        /// Returns the name of the file.
        /// </summary>
        /// <returns>A <see cref="System.String" /> value that is the name of the file.</returns>
        public override string ToString() {
            return FileName;
        }

        /// <summary>
        /// Gets the size of a file.
        /// </summary>
        /// <value>An <see cref="System.Int32" /> value that contains the length of the file in bytes.</value>
        public int Size => size;

        /// <summary>
        /// Gets or sets the file name.
        /// </summary>
        /// <value>A <see cref="System.String" /> value.</value>
        [Size(260)]
        public string FileName {
            get => fileName;
            set => SetPropertyValue(nameof(FileName), ref fileName, value);
        }


        /// <summary>
        /// Gets or sets the file's binary content.
        /// </summary>
        /// <value>An array of <see cref="System.Byte" /> values that represent the file's content.</value>
        [Persistent, Delayed(true), ValueConverter(typeof(CompressionConverter)), MemberDesignTimeVisibility(false), Browsable(false), EditorBrowsable(EditorBrowsableState.Never)]
        public byte[] Content {
            // Delayed loading reads the compressed column only when Content is first accessed.
            // CompressionConverter compresses on save and expands on load.
            get => GetDelayedPropertyValue<byte[]>(nameof(Content));
            set {
                // Size is kept in step here so it can be read without loading the delayed content.
                int oldSize = size;
                if (value != null) {
                    size = value.Length;
                }
                else {
                    size = 0;
                }
                SetDelayedPropertyValue(nameof(Content), value);
                // A change is raised for Size by hand because the field is assigned directly
                // rather than through SetPropertyValue.
                OnChanged(nameof(Size), oldSize, size);
            }
        }

        /// <summary>
        /// Gets a value indicating whether this instance is empty.
        /// </summary>
        /// <value><c>true</c> if this instance is empty; otherwise, <c>false</c>.</value>
        [NonPersistent, MemberDesignTimeVisibility(false)]
        public bool IsEmpty => string.IsNullOrEmpty(FileName);
    }
}
