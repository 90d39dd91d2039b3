/*
 * Persistent record pairing an integer Key with a raw byte array. The parameterless constructor
 * creates the object without a session argument, while the other binds it to the given Session.
 */
using System.Security.Cryptography;

namespace Lanlario.Repository
{
    public class SystemData :LanlarioRepositoryBaseObject
    {
        private byte[] data;
        private int key;
        public SystemData(DevExpress.Xpo.Session session) : base(session) {
            
            }
        public SystemData()
        {
           
        }

        public int Key
        {
            get => key;
            set => SetPropertyValue<int>(nameof(Key), ref key, value);
        }

        public byte[] Data
        {
            get => data;
            set => SetPropertyValue<byte[]>(nameof(Data), ref data, value);
        }


        
    }
}
