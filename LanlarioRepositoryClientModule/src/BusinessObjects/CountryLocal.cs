/*
 * Persistent country record holding a single name of up to 100 characters. The sign-up and
 * activation forms point to it, and its Name is part of the text hashed into the activation key.
 */
using DevExpress.Xpo;
using DevExpress.ExpressApp;
using DevExpress.Persistent.Base;
using DevExpress.Persistent.BaseImpl;

namespace Lanlario.Repository.Client.Module.BusinessObjects {
    public class CountryLocal : BaseObject {
        string name;
        public CountryLocal(DevExpress.Xpo.Session session)
            : base(session) {
        }
        public override void AfterConstruction() {
            base.AfterConstruction();
        }
        [Size(100)]
        public string Name {
            get { return name; }
            set { SetPropertyValue(nameof(Name), ref name, value); }
        }
    }
}
