using System;
using DevExpress.Xpo;

namespace Lanlario.Repository {
    public class ActivatedUsers : XPObject {
        private DateTime createdOn;
        private Country country;
        private string email;
        private string fullName;
        public ActivatedUsers(Session session)
            : base(session) {
        }
        /// <summary>
        /// XPO calls this only for newly created objects, so CreatedOn is stamped with the local
        /// time once and is not overwritten when a saved record is loaded.
        /// </summary>
        public override void AfterConstruction() {
            base.AfterConstruction();
            CreatedOn = DateTime.Now;
        }
        [Size(100)]
        public string FullName
        {
            get { return fullName; }
            set { SetPropertyValue(nameof(FullName), ref fullName, value); }
        }
        [Size(100)]
        public string Email
        {
            get { return email; }
            set { SetPropertyValue(nameof(Email), ref email, value); }
        }
        public Country Country
        {
            get { return country; }
            set { SetPropertyValue(nameof(Country), ref country, value); }
        }
        public DateTime CreatedOn
        {
            get { return createdOn; }
            set { SetPropertyValue(nameof(CreatedOn), ref createdOn, value); }
        }
    }
}
