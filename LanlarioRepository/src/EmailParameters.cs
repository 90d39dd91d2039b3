/*
 * Plain, non-persisted holder for an address, a name, an activation code and a country name, all
 * as strings.
 */
namespace Lanlario.Repository
{
    public class EmailParameters
    {
        public string EmailAddress { get; set; }
        public string FullName { get; set; }
        public string ActivationCode { get; set; }
        public string Country { get; set; }
    }
}
