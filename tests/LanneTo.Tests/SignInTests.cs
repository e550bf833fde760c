/*
 * Tests signing in. It covers landing on the main page with one product, choosing between two
 * products, refusing wrong or empty passwords, the Stay logged in flow with automatic sign-in on
 * restart and recovery from a failed server answer, restarting without a stored password, and
 * forgot password. Each test begins with a fresh Start or SignedIn. Restarts with keepSettings
 * reuse the user stored by the earlier sign-in.
 */
using System.Linq;
using Android.StandIn;
using LanneTo.Models;
using LanneTo.Models.ViewModels;
using LanneTo.Pages;
using Xamarin.Forms;
using Xunit;
using static LanneTo.Tests.TestApp;

namespace LanneTo.Tests
{
    public class SignInTests
    {
        [Fact]
        public void AUserWithOneProductLandsOnTheMainPage()
        {
            var controller = SignedIn();

            var main = Main(() => Xamarin.Forms.Application.Current.MainPage);
            // The master page is the application's main page, with the vehicle menu as master and
            // a navigation page rooted at the map as detail.
            Assert.Same(controller.MasterPage, main);
            Assert.Same(controller.VehiclePage, controller.MasterPage.Master);
            Assert.Same(controller.MapPage, ((NavigationPage)controller.MasterPage.Detail).RootPage);
            Assert.Equal("60", User.Current.Product.ProductID);
        }

        [Fact]
        public void AUserWithTwoProductsPicksOneOnTheProductPage()
        {
            Start();
            // The fleet user has two products, so a product page is shown instead of the main
            // page.
            Login("fleet", "fleet123");

            // The second logo is the second product in display order.
            PickProduct(1);
            WaitFor(() => App.MainController != null && Screen.VisiblePages.Contains(App.MainController.MasterPage), "the main page");
            // The choice becomes both the current product and the stored user's product.
            Assert.Equal("60", User.Current.Product.ProductID);
            Assert.Equal("60", User.RetrieveStoredUser().Product.ProductID);
        }

        [Fact]
        public void AWrongPasswordIsRefusedAndCleared()
        {
            Start();
            Login("demo", "wrong");

            AnswerAlert("Username or password was incorrect");
            // The refused password is emptied to "", not null, and no main controller is created.
            Assert.Equal("", Main(() => ((LoginPageViewModel)Page<LoginPage>().BindingContext).Password));
            Assert.Null(App.MainController);
        }

        [Fact]
        public void AnEmptyPasswordAsksForBothFieldsAndSignsNothingIn()
        {
            Start();
            Login("demo", "");

            AnswerAlert("Please enter a username and password");
            // No dialog text starting with "Loading" appears, so the empty field is rejected
            // before any loading is shown.
            Assert.DoesNotContain(Dialogs.Shown, s => s.StartsWith("Loading"));
        }
    
        [Fact]
        public void StayLoggedInAsksFirstAndThenSignsInByItselfOnTheNextStart()
        {
            Start();
            var form = Main(() => (LoginPageViewModel)Page<LoginPage>().BindingContext);
            Main(() => form.RememberMe = true);
            // Refusing the warning unticks the box again.
            AnswerAlert("Warning: The 'Stay Logged In' feature will allow anyone to access the Sellalia App on your device without a password.", false);
            WaitFor(() => !form.RememberMe, "the box to be unticked");

            Main(() => form.RememberMe = true);
            AnswerAlert("Warning: The 'Stay Logged In' feature will allow anyone to access the Sellalia App on your device without a password.");
            Login("demo", "demo123");
            WaitFor(() => App.MainController != null, "the main page");

            // The restart reuses the stored name and password, so the main page appears with no
            // Login call.
            Start(keepSettings: true);
            WaitFor(() => App.MainController != null && Screen.VisiblePages.Contains(App.MainController.MasterPage), "the main page after a restart");
            Assert.Equal("demo", User.Current.UserName);

            // When the server fails that sign-in, the form comes back for another try.
            FailNext("/user/login", 503);
            Start(keepSettings: true);
            WaitFor(() => ((ScrollView)Page<LoginPage>().FindByName("scrollView")).IsVisible, "the form after a failed sign-in");
        }

        [Fact]
        public void WithoutAStoredPasswordTheNextStartShowsTheFormWithTheName()
        {
            SignedIn();

            Start(keepSettings: true);
            // Start already waits for the first page, so the form is checked at once, with the
            // stored name filled in.
            Assert.True(Main(() => ((ScrollView)Page<LoginPage>().FindByName("scrollView")).IsVisible));
            Assert.Equal("demo", Main(() => ((LoginPageViewModel)Page<LoginPage>().BindingContext).UserName));
            Assert.Null(App.MainController);
        }

        /// <summary>
        /// A known user gets a Success answer and an unknown one an Error answer.
        /// </summary>
        [Theory]
        [InlineData("demo", "Success", "A link to reset your password was sent to d***@sellalialive.example.")]
        [InlineData("nobody", "Error", "The username 'nobody' is not known.")]
        public void ForgotPasswordShowsTheServersAnswer(string userName, string title, string message)
        {
            Start();
            Main(() =>
            {
                var form = (LoginPageViewModel)Page<LoginPage>().BindingContext;
                form.UserName = userName;
                form.ForgotPasswordCommand.Execute(null);
            });

            AnswerAlert(message);
            // Screen.Shown records each alert as "Alert: title | message [OK]".
            Assert.Contains($"Alert: {title} | {message} [OK]", Screen.Shown);
        }

        [Fact]
        public void ForgotPasswordWithoutANameAsksForIt()
        {
            Start();
            // The command runs with the username left empty.
            Main(() => ((LoginPageViewModel)Page<LoginPage>().BindingContext).ForgotPasswordCommand.Execute(null));

            AnswerAlert("Please enter your username and try again");
        }
    }
}
