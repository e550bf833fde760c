/*
 * Describes one product entry, and because it inherits a Products list of its own type, entries
 * can nest. Its string members start as empty strings rather than null. Preserve keeps all of them
 * through linking.
 */
using Xamarin.Forms.Internals;

namespace LanneTo.Models
{
    [Preserve(AllMembers = true)]
    public class LoginResult : LoginResultCollection
    {
        public string name { get; set; } = "";
        public string productid { get; set; } = "";

        public string appurl { get; set; } = "";

        public int ProdLstID { get; set; }
        public string displayname { get; set; } = "";
        public string ButtonLogoData { get; set; } = "";
        public int DisplayOrder { get; set; }
        public int userID { get; set; }
        public string BackGroundColor { get; set; } = "";
    }
}
