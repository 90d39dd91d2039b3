/*
 * Non-persistent sign-up form built on Lanlario.Repository.SignUp. It adds a country reference
 * whose Name is hashed together with the email and full name to form the activation key.
 */
using DevExpress.Xpo;
using DevExpress.ExpressApp;
using DevExpress.Persistent.Base;
using DevExpress.Persistent.BaseImpl;
namespace Lanlario.Repository.Client.Module.BusinessObjects {
	[NonPersistent]
	public class SignUpLocal : Lanlario.Repository.SignUp {
		CountryLocal country;
		public SignUpLocal(DevExpress.Xpo.Session session)
			: base(session) {
		}
		public override void AfterConstruction() {
			base.AfterConstruction();
		}
		public CountryLocal Country {
			get { return country; }
			set { SetPropertyValue(nameof(Country), ref country, value); }
		}
	}
}
