/*
 * Holds the signed-in user's name, token, password and products, with a static Current instance. A
 * JSON copy of Current is persisted in CrossSettings. UpdateStoredUser writes Current to settings,
 * and RetrieveStoredUser deserialises a fresh object on every call. The Can* flags are computed
 * from the selected product's numeric ID, so Product must be set before any of them is read.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Plugin.Settings;
using Xamarin.Forms.Internals;

namespace LanneTo.Models
{
    [Preserve(AllMembers = true)]
    public class User
    {

        public static bool InitialLoad
        {
            // Reads as true until a value has been saved.
            get { return CrossSettings.Current.GetValueOrDefault<bool>(nameof(InitialLoad), true); }
            set { CrossSettings.Current.AddOrUpdateValue<bool>(nameof(InitialLoad), value); }
        }
        private static User storedUser
        {
            get
            {
                // A missing or empty setting yields null, which makes IsStoredUser false.
                var value = CrossSettings.Current.GetValueOrDefault<string>(nameof(User), null);
                if (string.IsNullOrEmpty(value))
                    return null;

                return JsonConvert.DeserializeObject<User>(value);
            }
            set
            {
                // Serialising a null Current stores the JSON text null, which deserialises back to
                // null.
                CrossSettings.Current.AddOrUpdateValue(nameof(User), JsonConvert.SerializeObject(value));
            }
        }
        public static bool IsStoredUser => storedUser != null;

        public static User Current { get; set; }

        public string UserName { get; set; }
        public int UserID { get; set; }
        public string UserToken { get; set; }
        public string Password { get; set; }
        public List<Product> Products { get; set; }
        public Product Product { get; set; }

        public int ProductInt
        {
            get
            {
                // A non-numeric ProductID leaves 0, which fails every >= 49 check, and a null
                // Product throws.
                int.TryParse(Product.ProductID, out int selectedProdId);
                return selectedProdId;
            }
        }
        public string ProductString
        {
            get
            {
                return Product.ProductID;
            }
        }
        /// <summary>
        /// Example: product 103 passes the &gt;= 49 test but is excluded, so the result is false,
        /// while product 60 gives true.
        /// </summary>
        public bool CanShowTripScore { get { return ProductInt >= 49 && !new[] { 103, 203, 204 }.Contains(ProductInt); } }
        public bool CanShowBusinessPrivate { get { return ProductInt >= 49; } }
        public bool CanCreateWaypoint { get { return ProductInt >= 49; } }
        public bool CanShowTripHistory { get { return ProductInt >= 49; } }
        /// <summary>
        /// Has no 49 floor, so product 0 can arm while products 103, 203 and 204 cannot.
        /// </summary>
        public bool CanArm { get { return ProductInt != 103 && ProductInt != 203 && ProductInt != 204; } }
        public bool CanShowCameras { get { return ProductInt >= 51 && ProductInt != 103 && ProductInt != 203 && ProductInt != 204; } }
        /// <summary>
        /// Unlike CanShowCameras, this check does not exclude product 203.
        /// </summary>
        public bool CanSeeAreas { get { return ProductInt >= 51 && ProductInt != 103 && ProductInt != 204; } }
        public User()
        {
        }

        public User(string userName, string userToken, List<Product> products)
        {
            UserName = userName;
            UserToken = userToken;
            Products = products;
        }

        public static User RetrieveStoredUser()
        {
            return storedUser;
        }

        public static void UpdateStoredUser()
        {
            storedUser = Current;
        }
    }
}
