/*
 * Persistent lookup record holding a country name of up to 100 characters, referenced by
 * ActivatedUsers.
 */
using DevExpress.Xpo;

namespace Lanlario.Repository {
    public class Country : XPObject {
        private string name;
        public Country(Session session)
            : base(session) {
        }

        [Size(100)]
        public string Name
        {
            get { return name; }
            set { SetPropertyValue(nameof(Name), ref name, value); }
        }
    }
}
