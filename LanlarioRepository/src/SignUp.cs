using DevExpress.Xpo;
using DevExpress.Data.Filtering;

namespace Lanlario.Repository {
    /// <summary>
    /// NonPersistent gives this class no table of its own; it carries a full name and an email,
    /// each limited to 100 characters, which ActivationParameters inherits.
    /// </summary>
    [NonPersistent]
    public class SignUp : LanlarioRepositoryBaseObject {

        private string country;
        private string email;
        private string fullName;

        public SignUp(Session session)
            : base(session) {
        }

        [Size(100)]
        public string FullName
        {
            get => fullName;
            set => SetPropertyValue(nameof(FullName), ref fullName, value);
        }

        [Size(100)]
        public string Email
        {
            get => email;
            set => SetPropertyValue(nameof(Email), ref email, value);
        }


    }
}
