/*
 * Extends the SignUp fields with an activation key of at most 100 characters.
 */
using DevExpress.Xpo;
using DevExpress.Data.Filtering;

namespace Lanlario.Repository {
    public class ActivationParameters : SignUp {
        private string activationKey;
        public ActivationParameters(Session session)
            : base(session) {
        }

        [Size(100)]
        public string ActivationKey
        {
            get => activationKey;
            set => SetPropertyValue(nameof(ActivationKey), ref activationKey, value);
        }
    }
}
