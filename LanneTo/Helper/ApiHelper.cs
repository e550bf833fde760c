/*
 * Wraps the mobile app's calls to a remote REST API behind one shared ApiHelper instance. Callers
 * get it through Current or SelectedProduct. Each of these first rewrites the Basic authorization
 * and TimeZone headers on the shared API client from User.Current, so the headers set by the
 * latest such call apply to every request after it. Each public method builds a relative URL or a
 * JSON or form body and sends it through APIRequest, which shows a toast for failures and returns
 * null on exceptions. On a success status the method reads the body with DecompressResult, which
 * handles gzip-encoded or plain JSON. Failures mostly yield an empty list, a new empty model,
 * null, false or a default value rather than an exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using System.Threading.Tasks;
using System.Threading;
using System.Net.Http;
using System.Text;
using System.Web;

using LanneTo.Models;
using LanneTo.Models.ViewModels;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using LanneTo.Helpers;
using System.Net;
using LanneTo.Dependencies;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using System.IO.Compression;
using System.IO;

namespace LanneTo.Helper
{
    /// <summary>
    /// The constructor is private, so instances come only from Current and SelectedProduct, which
    /// create one lazily in apiHelper and reuse it from then on.
    /// </summary>
    public class ApiHelper
    {
        private HttpClient httpWeb;
        /// <summary>
        /// Client for the API host. Every request in this class goes through it via APIRequest, and
        /// its default headers carry the authorization and time zone written by SetupCredentials.
        /// </summary>
        private HttpClient httpApi;
        /// <summary>
        /// A single handler backs both clients, so they share its connection pool and the
        /// certificate check set in the constructor.
        /// </summary>
        private HttpClientHandler handler;
        private static ApiHelper apiHelper;
        /// <summary>
        /// Every read, not just the first, recomputes the credentials from User.Current's product
        /// string, replacing any product chosen earlier through SelectedProduct.
        /// </summary>
        public static ApiHelper Current { get { (apiHelper ?? (apiHelper = new ApiHelper())).SetupCredentials(null); return apiHelper; } }

        /// <summary>
        /// Works like Current but signs requests with the given product ID. Convert.ToInt32 returns
        /// 0 for a null string and throws FormatException for text that is not a whole number, such
        /// as "7a".
        /// </summary>
        public static ApiHelper SelectedProduct(string productID)
        {
            (apiHelper ?? (apiHelper = new ApiHelper())).SetupCredentials(Convert.ToInt32(productID));
            return apiHelper;
        }        

        /// <summary>
        /// Both base addresses have no path, so relative URLs with or without a leading slash
        /// resolve to the host root; "User/Login" and "/User/Login" reach the same address.
        /// </summary>
        private readonly Uri baseAddress = new Uri("https://www.sellalialive.example");
        private readonly Uri baseApiAddress = new Uri("https://api.sellalialive.example");

        /// <summary>
        /// When 30 seconds pass without a response, HttpClient cancels the request with a
        /// TaskCanceledException, which APIRequest catches and reports.
        /// </summary>
        private TimeSpan timeout = new TimeSpan(0, 0, 30);
        /// <summary>
        /// One serializer instance is reused by DecompressResult for every response body.
        /// </summary>
        private JsonSerializer _serializer = new JsonSerializer();

        private ApiHelper()
        {
            handler = new HttpClientHandler();
            handler.ServerCertificateCustomValidationCallback = ServerCertificateCustomValidation;

            httpWeb = new HttpClient(handler)
            {
                BaseAddress = baseAddress,
                Timeout = timeout,
                MaxResponseContentBufferSize = 9999999
            };
            // Gzip is requested only through this header. The handler's AutomaticDecompression is
            // not set here, so compressed bodies arrive still compressed, and DecompressResult
            // unpacks them.
            httpWeb.DefaultRequestHeaders.TryAddWithoutValidation("Accept-Encoding", "gzip");

            // Same timeout, buffer limit and handler as httpWeb, but pointed at the API host.
            httpApi = new HttpClient(handler)
            {
                BaseAddress = baseApiAddress,
                Timeout = timeout,
                MaxResponseContentBufferSize = 9999999
            };
            httpApi.DefaultRequestHeaders.TryAddWithoutValidation("Accept-Encoding", "gzip");
        }

        /// <summary>
        /// A request is accepted only when both names contain "sellalialive" and the platform
        /// reports no chain or name errors. Requests to any other host are always refused, so a new
        /// endpoint on another domain fails at the TLS stage.
        /// </summary>
        private static bool ServerCertificateCustomValidation(HttpRequestMessage requestMessage, X509Certificate2 certificate, X509Chain chain, SslPolicyErrors sslErrors)
        {
            if (requestMessage?.RequestUri?.AbsoluteUri?.Contains("sellalialive") == true)
            {
                // A certificate with any error reported by the platform is refused even when its
                // subject matches. A null certificate or subject also gives false.
                return sslErrors == SslPolicyErrors.None && certificate?.Subject?.Contains("sellalialive") == true;
            }
            return false;
        }

        /// <summary>
        /// Does nothing when no user is signed in, so any headers left by an earlier call stay in
        /// place.
        /// </summary>
        private void SetupCredentials(int? productID)
        {
            if (User.Current != null)
            {
                if (productID != null)
                {
                    // The header value is the Base64 of "productID:token". For product 7 and token
                    // "abc", the encoded text is "7:abc".
                    var authValue = Convert.ToBase64String(Encoding.UTF8.GetBytes(string.Format(productID.ToString() + ":" + User.Current.UserToken)));
                    httpApi.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Basic", authValue);
                    // The old header is removed before the new one is added, because Add on an
                    // existing header appends a second value instead of replacing the first.
                    httpApi.DefaultRequestHeaders.Remove("TimeZone");
                    httpApi.DefaultRequestHeaders.Add("TimeZone", Settings.SellaliaTimeZone.ToString());
                }
                else
                {
                    // Without a product ID, User.Current.ProductString takes the product's place
                    // in the same "product:token" form.
                    var authValue = Convert.ToBase64String(Encoding.UTF8.GetBytes(string.Format(User.Current.ProductString + ":" + User.Current.UserToken)));
                    httpApi.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Basic", authValue);
                    httpApi.DefaultRequestHeaders.Remove("TimeZone");
                    httpApi.DefaultRequestHeaders.Add("TimeZone", Settings.SellaliaTimeZone.ToString());
                }
            }
        }

        

        /// <summary>
        /// Sends a GET, or a POST of content when isGet is false, on the API client. The response
        /// comes back whatever its status, so callers must check IsSuccessStatusCode themselves.
        /// Null is returned only when sending throws. Failures are reported here as five-second
        /// warning toasts, so callers don't show their own.
        /// </summary>
        private async Task<HttpResponseMessage> APIRequest(string url, HttpContent content = null, bool isGet = true, CancellationToken cxToken = default)
        {
            HttpResponseMessage response = null;
            try
            {
                // Writes the request URL to the console before sending, and the response summary
                // after it.
                Console.WriteLine("Request: " + url);

                response = isGet
                    ? await httpApi.GetAsync(url, cxToken).ConfigureAwait(false)
                    : await httpApi.PostAsync(url, content, cxToken).ConfigureAwait(false);

                Console.WriteLine($"Response for {url}: {response}");

                // Only codes 400–499 and 500–599 get a toast. Any other non-success code, such as
                // a 3xx that was not followed, passes through silently.
                if (!response.IsSuccessStatusCode)
                {
                    if (((int)response.StatusCode) >= 400 && ((int)response.StatusCode) <= 499)
                    {
                        Dialog.ShowToast(Resx.AppResources.ClientError, Dialog.MessageType.Warning, 5000);
                    }
                    else if (((int)response.StatusCode) >= 500 && ((int)response.StatusCode) <= 599)
                    {
                        Dialog.ShowToast(Resx.AppResources.ServerError, Dialog.MessageType.Warning, 5000);
                    }
                }
            }
            catch (TaskCanceledException)
            {
                // HttpClient raises TaskCanceledException for its timeout as well as for a
                // cancelled token. Checking the caller's token tells the two apart: a cancellation
                // the caller asked for stays silent, while a timeout shows the connection-timeout
                // toast.
                if (!cxToken.IsCancellationRequested)
                {
                    Dialog.ShowToast(Resx.AppResources.ConnectionTimeout, Dialog.MessageType.Warning, 5000);
                }
            }
            catch (Exception ex)
            {
                var errorString = ex.Message;
                // The exact message "no such host is known", in any letter case, is swapped for
                // the localised check-connection text. Any other message is shown as it stands.
                if (string.Equals(ex.Message, "no such host is known", StringComparison.OrdinalIgnoreCase))
                {
                    errorString = Resx.AppResources.CheckConnection;
                }

                Dialog.ShowToast(errorString, Dialog.MessageType.Warning, 5000);
            }

            // Null here means an exception was caught; a request that got a failing status still
            // returns its response.
            return response;
        }

        /// <summary>
        /// Returns 0 when the request fails or the status is not a success.
        /// </summary>
        public async Task<int> GetUserWebAccessLevel()
        {
            var response = await APIRequest($"/User/GetUserWebAccessLevel", null, true);

            var userWebAccessLevel = 0;
            if (response?.IsSuccessStatusCode == true)
            {
                userWebAccessLevel = await DecompressResult<int>(response);
            }

            return userWebAccessLevel;
        }

        /// <summary>
        /// Parses the body as JSON of type T straight from the response stream, without first
        /// building a string. The Content-Encoding header picks the path: when it lists gzip, the
        /// stream goes through GZipStream first; otherwise it is read as it is.
        /// </summary>
        private async Task<T> DecompressResult<T>(HttpResponseMessage response)
        {
            if (response.Content.Headers.ContentEncoding.Contains("gzip"))
            {
                using (var stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(true))
                using (var decompressionStream = new GZipStream(stream, CompressionMode.Decompress))
                using (var reader = new StreamReader(decompressionStream))
                using (var readerJson = new JsonTextReader(reader))
                {
                    return _serializer.Deserialize<T>(readerJson);
                }
            }

            using (var stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(true))
            using (var reader = new StreamReader(stream))
            using (var readerJson = new JsonTextReader(reader))
            {
                return _serializer.Deserialize<T>(readerJson);
            }
        }

        /// <summary>
        /// Posts the credentials as JSON with a fixed countryID of "1" and the two flags sent as
        /// "1" or "0" strings, then builds a User from the product list in the reply. Returns null
        /// when the request fails.
        /// </summary>
        public async Task<User> LoginAsync(string userName, string password, string os, string device, bool rememberMe, bool autoLogin)
        {
            var response = await APIRequest("User/Login", new StringContent(JsonConvert.SerializeObject(
                new
                {
                    userName = userName,
                    password = password,
                    countryID = "1",
                    os = os,
                    device = device,
                    rememberMe = rememberMe ? "1" : "0",
                    autoLogin = autoLogin ? "1" : "0",
                    isMobile = true
                }), Encoding.UTF8, "application/json"), false).ConfigureAwait(true);

            if (response?.IsSuccessStatusCode == true)
            {
                var loginResult = await DecompressResult<LoginResultCollection>(response).ConfigureAwait(true);
                var productCollection = new List<Product>();
                string userToken = null;
                foreach (var product in loginResult.Products)
                {
                    // Products whose appurl is "verification failed", in any letter case, are left
                    // out of the user's list and are never used for the token.
                    if (!string.Equals(product.appurl, "verification failed", StringComparison.OrdinalIgnoreCase))
                    {
                        productCollection.Add(new Product
                        {
                            ProductID = product.productid,
                            Name = product.name,
                            DisplayName = product.displayname,
                            ProdLstID = product.ProdLstID,
                            ButtonLogoData = product.ButtonLogoData,
                            DisplayOrder = product.DisplayOrder
                        });

                        // Only the first kept product supplies the token. If every product is left
                        // out, the token stays null.
                        if (userToken == null)
                        {
                            // Takes the user parameter out of the map URL. For example,
                            // "…/Map.aspx?user=abc&amp;productID=7" becomes "abc". An appurl
                            // without "Map.aspx" makes IndexOf return -1, and Substring then
                            // throws.
                            userToken = product.appurl.Substring(product.appurl.IndexOf("Map.aspx")).Replace("Map.aspx?user=", "").Replace("&amp;productID=", "|").Split('|')[0];
                        }
                    }
                }

                // Products are sorted by DisplayOrder, so orders 3, 1, 2 become 1, 2, 3. UserID
                // comes from the first product of the raw reply, even one that was left out, and
                // is 0 when the reply has no products.
                return new User(userName, userToken, productCollection.OrderBy(x => x.DisplayOrder).ToList()) { UserID = loginResult.Products.FirstOrDefault()?.userID ?? 0 };
            }

            return null;
        }

        public async Task<BasicResponse> ForgotPasswordAsync(string userName)
        {
            // The user name becomes a path segment, so it is URL-encoded; "a b@c" turns into
            // "a+b%40c". The method returns null when the request fails.
            userName = WebUtility.UrlEncode(userName);
            BasicResponse result = null;

            var response = await APIRequest($"/User/ForgotPassword/{userName}", null, true);
            if (response?.IsSuccessStatusCode == true)
            {
                result = await DecompressResult<BasicResponse>(response);
            }

            return result;
        }

        /// <summary>
        /// Returns null on failure. Otherwise it returns an anonymous object with string members
        /// result and message, which, being typed as object, can be read only through dynamic or
        /// reflection.
        /// </summary>
        public async Task<object> ChangePasswordAsync(string userName, string currentPassword, string newPassword1, string newPassword2)
        {
            object changePasswordResult = null;
            var content = new StringContent(JsonConvert.SerializeObject(
                new
                {
                    username = userName,
                    currentPassword = currentPassword,
                    newPassword1 = newPassword1,
                    newPassword2 = newPassword2
                }), Encoding.UTF8, "application/json");

            var response = await APIRequest("Setting/ChangePassword", content, false);
            if (response?.IsSuccessStatusCode == true)
            {
                var result = await DecompressResult<JObject>(response);
                // A key missing from the reply becomes an empty string: the JObject indexer gives
                // null, and Convert.ToString turns null into "".
                changePasswordResult = new
                {                
                    result = Convert.ToString(result["result"]),
                    message = Convert.ToString(result["message"])
                };
            }

            return changePasswordResult;
        }

        /// <summary>
        /// Returns an empty list when the request fails or the status is not a success.
        /// </summary>
        public async Task<List<Department>> GetDepartmentsAsync(string regfilter = "", CancellationToken cxToken = default)
        {
            var departments = new List<Department>();
            // A departmentID of -1 asks for all departments. The filter is URL-encoded so that
            // characters like "&", "#" or "+" stay part of it.
            var response = await APIRequest($"/Vehicle/GetDepartments/-1?regfilter={WebUtility.UrlEncode(regfilter)}", null, true, cxToken);
            if (response?.IsSuccessStatusCode == true)
            {
                departments = await DecompressResult<List<Department>>(response);
            }

            return departments;
        }

        public async Task<List<VehicleViewModel>> GetVehiclesAsync(int departmentID, int? vehicleID = null, string regfilter = "", CancellationToken cxToken = default)
        {
            var vehicles = new List<VehicleViewModel>();
            // The "true" segment and legacy=false pick the response shape that VehicleViewModel
            // maps. The vehicleID filter is appended only when one is given. The registration filter
            // is URL-encoded so that reserved characters stay part of it.
            var url = $"/Vehicle/GetVehicles/{departmentID}/true?legacy=false&regfilter={WebUtility.UrlEncode(regfilter)}";
            // For department 5, vehicle 12 and filter "AB 1", the URL ends in
            // "/GetVehicles/5/true?legacy=false&regfilter=AB+1&vehicleID=12". An empty list comes
            // back on failure.
            if (vehicleID != null)
            {
                url += $"&vehicleID={vehicleID.Value}";
            }

            var response = await APIRequest(url, null, true, cxToken);
            if (response?.IsSuccessStatusCode == true)
            {
                vehicles = await DecompressResult<List<VehicleViewModel>>(response);
            }

            return vehicles;
        }

        /// <summary>
        /// Settings.SellaliaTimeZone is sent as a path segment and extra=true as a query flag. An
        /// empty list is returned on failure.
        /// </summary>
        public async Task<List<TripViewModel>> GetTripsAsync(int vehicleID, string registration)
        {
            var trips = new List<TripViewModel>();

            var response = await APIRequest($"/Vehicle/GetTrips/{vehicleID}/{Settings.SellaliaTimeZone}?extra=true", null, true);
            if (response?.IsSuccessStatusCode == true)
            {
                trips = await DecompressResult<List<TripViewModel>>(response);
            }

            return trips;
        }

        /// <summary>
        /// Returns an empty list when the request fails.
        /// </summary>
        public async Task<List<ExceptionType>> GetVehicleExceptionTypes(int vehicleID)
        {
            var exceptionTypes = new List<ExceptionType>();

            var response = await APIRequest($"/Vehicle/GetExceptionTypes/{vehicleID}", null, true);
            if (response?.IsSuccessStatusCode == true)
            {
                exceptionTypes = await DecompressResult<List<ExceptionType>>(response);
            }

            return exceptionTypes;
        }

        public async Task<List<VehiclePositionsViewModel>> GetVehicleLatestPositionsAsync(int vehicleID)
        {
            var vehiclesPositions = new List<VehiclePositionsViewModel>();

            var response = await APIRequest($"/VehiclePosition/GetLatestVehiclePositions/{vehicleID}/{Settings.SellaliaTimeZone}", null, true);
            if (response?.IsSuccessStatusCode == true)
            {
                vehiclesPositions = await DecompressResult<List<VehiclePositionsViewModel>>(response);
                // Each position gets its group's RegistrationFleetNum, so a position carries its
                // vehicle's label with no link back to the group. A group labelled "XY 12" with
                // three positions sets the field on all three.
                foreach (var vehiclePosition in vehiclesPositions)
                {
                    foreach (var position in vehiclePosition.VehiclePositions)
                    {
                        position.RegistrationFleetNum = vehiclePosition.RegistrationFleetNum;
                    }                    
                }
            }

            return vehiclesPositions;
        }

        public async Task<List<VehiclePositionsViewModel>> GetTripPositionsAsync(int vehicleID, double tripID)
        {
            var vehiclesPositions = new List<VehiclePositionsViewModel>();

            // The bool is interpolated as "False" with a capital F. A whole-number tripID such as
            // 4521.0 prints as "4521". The label copy below works as in
            // GetVehicleLatestPositionsAsync.
            var response = await APIRequest($"/VehiclePosition/GetTripPositions/{vehicleID}/{Settings.SellaliaTimeZone}/{tripID}/{false}", null, true);
            if (response?.IsSuccessStatusCode == true)
            {
                vehiclesPositions = await DecompressResult<List<VehiclePositionsViewModel>>(response);
                foreach (var vehiclePosition in vehiclesPositions)
                {
                    foreach (var position in vehiclePosition.VehiclePositions)
                    {
                        position.RegistrationFleetNum = vehiclePosition.RegistrationFleetNum;
                    }
                }
            }

            return vehiclesPositions;
        }

        public async Task<List<VehiclePositionsViewModel>> GetAlertPositionsAsync(int vehicleID, double tripID, double exceptionID, int exceptionType)
        {
            var vehiclesPositions = new List<VehiclePositionsViewModel>();

            // The path puts exceptionType before exceptionID, the reverse of the parameter order.
            // Positions then get their group's label as in the methods above.
            var response = await APIRequest($"/VehiclePosition/GetAlertPositions/{vehicleID}/{Settings.SellaliaTimeZone}/{tripID}/{exceptionType}/{exceptionID}", null, true);
            if (response?.IsSuccessStatusCode == true)
            {
                vehiclesPositions = await DecompressResult<List<VehiclePositionsViewModel>>(response);
                foreach (var vehiclePosition in vehiclesPositions)
                {
                    foreach (var position in vehiclePosition.VehiclePositions)
                    {
                        position.RegistrationFleetNum = vehiclePosition.RegistrationFleetNum;
                    }
                }
            }

            return vehiclesPositions;
        }

        public async Task<List<VehiclePositionsViewModel>> GetMultiVehiclePositionsAsync(List<int> vehicleIDs)
        {
            var vehiclesPositions = new List<VehiclePositionsViewModel>();
            // The IDs are joined with commas into one path segment, so [3, 8, 15] gives "3,8,15".
            // An empty list leaves the segment empty, which yields "GetMultiVehiclePositions//"
            // followed by the time zone.
            var postIDs = string.Join(",", vehicleIDs);           
            var response = await APIRequest($"/VehiclePosition/GetMultiVehiclePositions/{postIDs}/{Settings.SellaliaTimeZone}", null, true);
            if (response?.IsSuccessStatusCode == true)
            {
                vehiclesPositions = await DecompressResult<List<VehiclePositionsViewModel>>(response);
                foreach (var vehiclePosition in vehiclesPositions)
                {
                    foreach (var position in vehiclePosition.VehiclePositions)
                    {
                        position.RegistrationFleetNum = vehiclePosition.RegistrationFleetNum;
                    }
                }
            }

            return vehiclesPositions;
        }

        /// <summary>
        /// Returns null when the request fails; only the vehicle ID reaches the server.
        /// </summary>
        public async Task<VehicleSettingsViewModel> GetVehicleSettingsAsync(string userName, int vehicleID)
        {
            VehicleSettingsViewModel vehicleSettingsViewModel = null;

            var response = await APIRequest($"/Setting/GetVehicleSettings/{vehicleID}", null, true);
            if (response?.IsSuccessStatusCode == true)
            {
                vehicleSettingsViewModel = await DecompressResult<VehicleSettingsViewModel>(response);
            }

            return vehicleSettingsViewModel;
        }

        /// <summary>
        /// Booleans are sent as 1 or 0. The response is discarded, so a failure shows only
        /// APIRequest's toast and the caller cannot detect it.
        /// </summary>
        public async Task SaveVehicleSettingsAsync(string userName, int vehicleID, bool showTripScore, bool showBusinessButton)
        {
            var settingsJson = new
            {
                vehicleID = vehicleID,
                showTripScore = showTripScore ? 1 : 0,
                showBusinessButton = showBusinessButton ? 1 : 0
            };

            var content = new StringContent(JsonConvert.SerializeObject(settingsJson), Encoding.UTF8, "application/json");
            await APIRequest($"/Setting/SetVehicleSettings", content, false);
        }

        /// <summary>
        /// Returns null when the request fails.
        /// </summary>
        public async Task<VehicleInfoViewModel> GetVehicleModelInfoAsync(string userName, int vehicleID)
        {
            VehicleInfoViewModel vehicleInfoViewModel = null;

            var response = await APIRequest($"/Setting/GetVehicleInfo/{vehicleID}", null, true);
            if (response?.IsSuccessStatusCode == true)
            {
                vehicleInfoViewModel = await DecompressResult<VehicleInfoViewModel>(response);
            }

            return vehicleInfoViewModel;
        }

        /// <summary>
        /// Arming and disarming are both GET requests to different routes, and the response is not
        /// checked.
        /// </summary>
        public async Task ArmVehicleAsync(int vehicleID, bool arm)
        {
            string url = string.Empty;
            if (arm)
            {
                url = $"/Vehicle/Arm/{vehicleID}";
            }
            else
            {
                url = $"/Vehicle/Disarm/{vehicleID}";
            }

            await APIRequest(url, null, true);
        }

        /// <summary>
        /// Sends only the encoded registration filter. GetVehicleAlertsAsync below narrows the
        /// request to one vehicle and product through path segments. Both return an empty list on
        /// failure.
        /// </summary>
        public async Task<List<AlertViewModel>> GetAlertsAsync(string userName, string regfilter = "")
        {
            var alerts = new List<AlertViewModel>();

            var response = await APIRequest("/Vehicle/GetAlerts?regfilter=" + WebUtility.UrlEncode(regfilter), null, true);
            if (response?.IsSuccessStatusCode == true)
            {
                alerts = await DecompressResult<List<AlertViewModel>>(response);
            }

            return alerts;
        }

        public async Task<List<AlertViewModel>> GetVehicleAlertsAsync(string userName, int vehicleID, string productID)
        {
            var alerts = new List<AlertViewModel>();

            var response = await APIRequest($"/Vehicle/GetAlerts/{vehicleID}/{productID}", null, true);
            if (response?.IsSuccessStatusCode == true)
            {
                alerts = await DecompressResult<List<AlertViewModel>>(response);
            }

            return alerts;
        }

        public async Task SaveNotificationRegistrationTokenAsync(string messagingID, string userName, string type)
        {
            userName = WebUtility.UrlEncode(userName);
            messagingID = WebUtility.UrlEncode(messagingID);

            // The build number must be a whole-number string. If it isn't, Convert.ToInt32 throws
            // FormatException, and nothing here catches it.
            int appVersion = Convert.ToInt32(Xamarin.Forms.DependencyService.Get<IBuildNumber>().GetBuildNumber);

            // iOS builds above 592 use the V2 route, which also carries appVersion. Build 593
            // takes V2; build 592, or any build on another platform, takes the older route.
            if (Plugin.DeviceInfo.CrossDeviceInfo.Current.Platform.ToString() == "iOS" && appVersion > 592)
            {                
                // userName and messagingID were URL-encoded above; type is inserted as given.
                await APIRequest($"/Mobile/RegisterDeviceV2/?username={userName}&type={type}&messagingid={messagingID}&appVersion={appVersion}", null);
            }
            else
            {                
                await APIRequest("/Mobile/RegisterDevice/?username=" + userName + "&type=" + type + "&messagingid=" + messagingID, null);
            }                       
        }

        /// <summary>
        /// Returns null when the request fails.
        /// </summary>
        public async Task<ScoreViewModel> GetTripScore(int vehicleID, double tripID)
        {
            ScoreViewModel scoreViewModel = null;

            var url = $"/Vehicle/GetTripScore/{vehicleID}/{tripID}";
            var response = await APIRequest(url);
            if (response?.IsSuccessStatusCode == true)
            {
                scoreViewModel = await DecompressResult<ScoreViewModel>(response);
            }

            return scoreViewModel;
        }

        public async Task<ScoreViewModel> GetRangeScore(int vehicleID, DateTime start, DateTime end)
        {
            ScoreViewModel scoreViewModel = null;

            // Both bounds are formatted with the ToJsonDateTime extension before going into the
            // query. Null is returned on failure.
            var response = await APIRequest($"/Vehicle/GetRangeScore/{vehicleID}?dateTimeStart={start.ToJsonDateTime()}&dateTimeEnd={end.ToJsonDateTime()}");
            if (response?.IsSuccessStatusCode == true)
            {
                scoreViewModel = await DecompressResult<ScoreViewModel>(response);
            }

            return scoreViewModel;
        }

        /// <summary>
        /// The two-second "Saved" toast appears only on success; failures show APIRequest's warning
        /// instead.
        /// </summary>
        public async Task SetBusinessTrip(int vehicleID, double tripID)
        {
            var response = await APIRequest($"/BusinessPrivate/SetBusinessTrip/{vehicleID}/{tripID}", null, true);
            if (response?.IsSuccessStatusCode == true)
            {
                Dialog.ShowToast("Saved", Dialog.MessageType.Message, 2000);
            }
        }

        /// <summary>
        /// Same as SetBusinessTrip, but on the private-trip route.
        /// </summary>
        public async Task SetPrivateTrip(int vehicleID, double tripID)
        {
            var response = await APIRequest($"/BusinessPrivate/SetPrivateTrip/{vehicleID}/{tripID}", null, true);
            if (response?.IsSuccessStatusCode == true)
            {
                Dialog.ShowToast("Saved", Dialog.MessageType.Message, 2000);
            }
        }

        public async Task<AreaContainer> GetAreasAsync(int vehicleID)
        {
            // Starts from a container holding the vehicle ID and an empty list, so a failed
            // request still returns a usable container.
            var areaContainer = new AreaContainer(vehicleID, new List<Area>());

            var response = await APIRequest($"/Area/GetAreas/{vehicleID}", null);
            if (response?.IsSuccessStatusCode == true)
            {
                areaContainer.Areas = await DecompressResult<List<Area>>(response);
                foreach (var area in areaContainer.Areas)
                {
                    // ParseWKT runs on every area before the container is returned, so callers get
                    // areas already processed.
                    area.ParseWKT();
                }
            }

            return areaContainer;
        }

        /// <summary>
        /// Posts a form, not JSON, to an .aspx route on the API host, putting the product string
        /// and user token in the body as well as in the headers. User.Current must be set;
        /// otherwise building the form throws NullReferenceException before any request is sent.
        /// </summary>
        public async Task<bool> SaveWaypointAreaFromPoint(int vehicleID, string name, string point, int size)
        {
            bool success = false;

            var content = new FormUrlEncodedContent(new[]
            {
                new KeyValuePair<string, string>("ProductID", User.Current.ProductString),
                new KeyValuePair<string, string>("User", User.Current.UserToken),
                new KeyValuePair<string, string>("VehicleID", Convert.ToString(vehicleID)),
                new KeyValuePair<string, string>("Name", name),
                new KeyValuePair<string, string>("Point", point),
                new KeyValuePair<string, string>("Size", Convert.ToString(size)),
            });

            var response = await APIRequest("/SaveWaypointAreaFromPoint.aspx", content, false);
            if (response?.IsSuccessStatusCode == true)
            {
                var text = await DecompressResult<JObject>(response);
                // Success requires showText to equal "Added waypoint area" exactly. Any other
                // text, or a missing key, leaves the result false.
                if (Convert.ToString(text["showText"]) == "Added waypoint area")
                {
                    success = true;
                }
            }

            return success;
        }


        /// <summary>
        /// The dateTime query is added only when a value is given, formatted with ToJsonDateTime.
        /// An empty list is returned on failure.
        /// </summary>
        public async Task<List<CameraViewModel>> GetVehicleCamerasAsync(int vehicleID, DateTime? dateTime = null)
        {
            var cameras = new List<CameraViewModel>();

            string url = $"Camera/GetCameras/{vehicleID}";
            if (dateTime.HasValue)
            {
                url += $"?dateTime=" + dateTime.Value.ToJsonDateTime();
            }

            var response = await APIRequest(url);
            if (response?.IsSuccessStatusCode == true)
            {
                cameras = await DecompressResult<List<CameraViewModel>>(response);
            }

            return cameras;
        }

        /// <summary>
        /// Sent as a GET, since isGet keeps its default. Returns null on failure.
        /// </summary>
        public async Task<CameraRequestViewModel> CreateLatestRequestAsync(long cameraID)
        {
            CameraRequestViewModel cameraRequest = null;

            var response = await APIRequest($"Camera/CreateLatestRequest/{cameraID}", null);
            if (response?.IsSuccessStatusCode == true)
            {
                cameraRequest = await DecompressResult<CameraRequestViewModel>(response);
            }

            return cameraRequest;
        }

        /// <summary>
        /// Takes a camera request ID, not a camera ID, and returns null on failure.
        /// </summary>
        public async Task<CameraRequestViewModel> GetCameraRequestAsync(long cameraRequestID)
        {
            CameraRequestViewModel cameraRequest = null;

            var response = await APIRequest($"Camera/GetCameraRequest/{cameraRequestID}");
            if (response?.IsSuccessStatusCode == true)
            {
                cameraRequest = await DecompressResult<CameraRequestViewModel>(response);
            }

            return cameraRequest;
        }

        /// <summary>
        /// Also keyed by camera request ID; returns null on failure.
        /// </summary>
        public async Task<CameraFramesViewModel> GetLatestCameraFrameAsync(long cameraRequestID)
        {
            CameraFramesViewModel cameraFrames = null;

            var response = await APIRequest($"Camera/GetLatestCameraFrame/{cameraRequestID}", null);
            if (response?.IsSuccessStatusCode == true)
            {
                cameraFrames = await DecompressResult<CameraFramesViewModel>(response);
            }

            return cameraFrames;
        }

        /// <summary>
        /// The camera must not be null, because its ID goes into the path. Both bounds use
        /// ToJsonDateTime.
        /// </summary>
        public async Task<CameraFramesViewModel> GetCameraFramesAsync(CameraViewModel camera, DateTime dateTimeStart, DateTime dateTimeEnd)
        {
            CameraFramesViewModel cameraFrames = null;

            var url = $"Camera/GetCameraFrames/{camera.ID}?dateTimeStart={dateTimeStart.ToJsonDateTime()}&dateTimeEnd={dateTimeEnd.ToJsonDateTime()}";

            var response = await APIRequest(url);
            if (response?.IsSuccessStatusCode == true)
            {
                cameraFrames = await DecompressResult<CameraFramesViewModel>(response);
            }

            return cameraFrames;
        }

        /// <summary>
        /// When no datetime is given, 99999 is sent in its place; whole-number doubles print
        /// without decimals.
        /// </summary>
        public async Task<CameraFramesViewModel> GetLastStoredCameraFrameAsync(long cameraID, double datetime = 99999)

        {
            CameraFramesViewModel cameraFrames = null;

            var response = await APIRequest($"Camera/GetLastStoredCameraFrame/{cameraID}/{datetime}", null, true);
            if (response?.IsSuccessStatusCode == true)
            {
                cameraFrames = await DecompressResult<CameraFramesViewModel>(response);
            }

            return cameraFrames;
        }

        //For Comms
        public async Task<List<GroupModel>> GetCommsGroupsAsync(string username, string regfilter = "")
        {
            // Returns an empty list when the request fails or the status is not a success.
            var groups = new List<GroupModel>();

            // The user name and the filter are URL-encoded, so characters like "/", "?" or "&" keep
            // the route and the query as they are.
            var response = await APIRequest("/Communicator/GetGroups/" + WebUtility.UrlEncode(username)+ "/?regfilter=" + WebUtility.UrlEncode(regfilter), null, true);
            if (response?.IsSuccessStatusCode == true)
            {
                groups = await DecompressResult<List<GroupModel>>(response);
            }

            return groups;
        }

        public async Task<MessageModelList> GetMessagesByGroupID(long id, bool includeData)
        {
            var message = new MessageModelList();
            // Serialises to an object with members id and includeData; the @ only marks a C#
            // identifier and does not reach the JSON. A new, empty MessageModelList is returned on
            // failure.
            var content = new StringContent(JsonConvert.SerializeObject(new { @id = id, includeData = includeData }), Encoding.UTF8, "application/json");
            var response = await APIRequest("/Communicator/GetMessagesByGroupID", content, false);
            if (response?.IsSuccessStatusCode == true)
            {
                message = await DecompressResult<MessageModelList>(response);
            }

            return message;
        }

        public async Task<Dictionary<long, List<RecipientModel>>> GetMessageStatuses(long[] commsDataIDs)
        {
            var message = new Dictionary<long, List<RecipientModel>>();
            // The IDs go as a JSON array under commsDataIDs. Json.NET reads the reply's object
            // keys as long values, and an empty dictionary is returned on failure.
            var content = new StringContent(JsonConvert.SerializeObject(new { @commsDataIDs = commsDataIDs }), Encoding.UTF8, "application/json");
            var response = await APIRequest("/Communicator/GetMessageStatuses", content, false);
            if (response?.IsSuccessStatusCode == true)
            {
                message = await DecompressResult<Dictionary<long, List<RecipientModel>>>(response);
            }

            return message;
        }

        public async Task<SendAudioResponseModel> SendAudio(SendAudioBody audio)
        {
            var message = new SendAudioResponseModel();

            // Copies the three fields of SendAudioBody into a JSON object with camel-case names.
            // On failure a new, empty SendAudioResponseModel is returned, not null.
            var content = new StringContent(JsonConvert.SerializeObject(new { audio = audio.Audio, senderCommsGroupMemberID = audio.SenderCommsGroupMemberID, commsGroupID = audio.CommsGroupID }), Encoding.UTF8, "application/json");

            var response = await APIRequest("/Communicator/SendAudio", content, false);

            if (response?.IsSuccessStatusCode == true)
            {
                message = await DecompressResult<SendAudioResponseModel>(response);
            }

            return message;
        }

        public async Task MarkAsRead(long memberID, long dataID)
        {
            var url = $"/Communicator/MarkAsRead/{memberID}/{dataID}";
            
            // The GET is awaited, but its response is discarded.
            await APIRequest(url, null, true);            
        }

        public async Task MarkAsRemoved(long memberID, long dataID)
        {
            var url = $"/Communicator/MarkAsRemoved/{memberID}/{dataID}";

            // Same as MarkAsRead, on the removal route.
            await APIRequest(url, null, true);
        }

        public async Task<CommsDataDBModel> GetCommsDataByID(long commsDataID)
        {
            var data = new CommsDataDBModel();

            // Returns a new, empty model on failure rather than null.
            var response = await APIRequest($"/Communicator/GetCommsDataByID/{commsDataID}", null, true);
            if (response?.IsSuccessStatusCode == true)
            {
                data = await DecompressResult<CommsDataDBModel>(response);
            }

            return data;
        }

        public async Task<GroupReceipientDataModel> GetGroupDetailsFromReceipientID (long? commsrecipientID)
        {
            var group = new GroupReceipientDataModel();

            // A null ID interpolates as an empty string, which gives a URL ending in
            // "GetGroupDetailsFromReceipientID/". A new, empty model is returned on failure.
            var response = await APIRequest($"/Communicator/GetGroupDetailsFromReceipientID/{commsrecipientID}", null, true);
            
            if (response?.IsSuccessStatusCode == true)
            {
                group = await DecompressResult<GroupReceipientDataModel>(response);
            }

            return group;
        }

        public async Task<bool> CreateCommsRequest(long senderMember_ID, long recipientMember_ID)
        {
            try
            {
                // True only for a success status. APIRequest already catches send errors, so this
                // catch covers exceptions outside it, such as during serialisation.
                var content = new StringContent(JsonConvert.SerializeObject(new { senderMember_ID = senderMember_ID, recipientMember_ID = recipientMember_ID }), Encoding.UTF8, "application/json");
                var response = await APIRequest("/Communicator/CreateCommsRequest", content, false);
                if (response?.IsSuccessStatusCode == true)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception)
            {
                return false;
            }

        }

        public async Task<CommsRequestModel.CommsRequestStatus> GetCommsRequestMessageStatus(long senderMember_ID, long recipientMember_ID)
        {
            // Starts at NOT_SENT and keeps that value on any failure or exception. Json.NET reads
            // the enum from either its number or its member name.
            CommsRequestModel.CommsRequestStatus status = CommsRequestModel.CommsRequestStatus.NOT_SENT;
            try
            {
                var response = await APIRequest($"/Communicator/GetCommsRequestMessageStatus/{senderMember_ID}/{recipientMember_ID}", null, true);
                if (response?.IsSuccessStatusCode == true)
                {
                    status = await DecompressResult<CommsRequestModel.CommsRequestStatus>(response);
                }
                return status;
            }
            catch (Exception)
            {
                return status;
            }
        }

        public async Task<bool> CheckIfAutoCommActive(long recipientMember_ID)
        {
            try
            {
                // Returns false for a failed request, a false body or any exception, including a
                // body that is not a JSON bool.
                var response = await APIRequest($"/Communicator/CheckIfAutoCommActive/{recipientMember_ID}", null, true);
                if (response?.IsSuccessStatusCode == true)
                {
                    var value = await DecompressResult<bool>(response);
                    if (value == true)
                    {
                        return true;
                    }
                    else
                    {
                        return false;
                    }

                }
                else
                {
                    return false;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        public async Task<bool> CheckIfListenInActive(long senderMember_ID, long recipientMember_ID)
        {
            // Unlike CheckIfAutoCommActive, this method has no try/catch, so a body that is not a
            // JSON bool throws to the caller. The && reads the body only when the status is a
            // success.
            var content = new StringContent(JsonConvert.SerializeObject(new { senderMember_ID = senderMember_ID, recipientMember_ID = recipientMember_ID }), Encoding.UTF8, "application/json");
            var response = await APIRequest("/Communicator/CheckIfListenInActive", content, false);
            return response?.IsSuccessStatusCode == true && await DecompressResult<bool>(response);
        }

        public async Task<string> GetLatestAppVersion()
        {
            string latest = "";
            var devicePlatform = Plugin.DeviceInfo.CrossDeviceInfo.Current.Platform.ToString();
            // User.Current must be set. The encoded user name and the platform name, such as
            // "iOS", form the path, and "" is returned on failure.
            var userName = User.Current.UserName;

            var response = await APIRequest($"/Mobile/GetLatestAppVersion/" + WebUtility.UrlEncode(userName) + "/" + devicePlatform, null, true);
            if (response?.IsSuccessStatusCode == true)
            {
                latest = await DecompressResult<string>(response);
            }

            return latest;
        }

        /// <summary>
        /// Reports a change of a communication, such as a listen-in that stopped.
        /// </summary>
        public async Task UpdateCommunication(string type, string action, long communicationID)
        {
            // type, action and the ID are placed in the path as given, and the response is
            // discarded.
            await APIRequest($"/Communicator/UpdateCommunication/{type}/{action}/{communicationID}", null, true);
        }

        /// <summary>
        /// Reports a change of a voice message's playback, such as playback that stopped.
        /// </summary>
        public async Task UpdateVoicePost(string type, string action, long commsDataID)
        {
            // Works like UpdateCommunication but on the voice-post route, keyed by the comms data
            // ID.
            await APIRequest($"/Communicator/UpdateVoicePost/{type}/{action}/{commsDataID}", null, true);
        }

        public async Task<List<MemberModel>> GetGroupMembers(long groupID)
        {
            var groupMembers = new List<MemberModel>();

            // Both branches return the same variable: the parsed list on success, or the empty
            // list created above on failure.
            var response = await APIRequest($"/Communicator/GetGroupMembers/{groupID}", null, true);
            if (response?.IsSuccessStatusCode == true)
            {
                groupMembers = await DecompressResult<List<MemberModel>>(response);
                return groupMembers;
            }
            else
            {
                return groupMembers;
            }
        }

    }
}
