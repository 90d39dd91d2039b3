/*
 * Non-persistent form object for the activation popup. It inherits the sign-up fields and country
 * from SignUpLocal and adds the activation key the user types in, limited to 100 characters.
 */
using DevExpress.Xpo;
using DevExpress.ExpressApp;
using DevExpress.Persistent.Base;
using DevExpress.Persistent.BaseImpl;

namespace Lanlario.Repository.Client.Module.BusinessObjects {
	[NonPersistent]
	public class ActivationParametersLocal : SignUpLocal {
		string activationKey;
		CountryLocal country;
		public ActivationParametersLocal(DevExpress.Xpo.Session session)
			: base(session) {
		}
		public override void AfterConstruction() {
			base.AfterConstruction();
		}
		[Size(100)]
		public string ActivationKey {
			get { return activationKey; }
			set { SetPropertyValue(nameof(ActivationKey), ref activationKey, value); }
		}
	}
}
