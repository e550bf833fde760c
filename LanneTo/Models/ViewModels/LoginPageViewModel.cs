/*
 * Holds the login form state for data binding: the user name, password and remember-me flag each
 * raise PropertyChanged when set, and the two callbacks passed in are wrapped as commands the page
 * can bind to. The caller decides what logging in and password recovery do; this class only stores
 * the entered values and forwards the button taps.
 */
using System;
using System.Windows.Input;
using Xamarin.Forms;

namespace LanneTo.Models.ViewModels
{
    public class LoginPageViewModel : System.ComponentModel.INotifyPropertyChanged
    {
        //Variables
        string userName;
        string password;
        bool rememberMe;

        Action login;
        Action forgotPassword;

        // Properties
        public string UserName
        {
            get
            {
                return userName;
            }
            set
            {
                userName = value;

                // The name passed is a literal string, so renaming the property without changing
                // this text would stop bound views from updating.
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs("UserName"));
            }
        }

        public string Password
        {
            get
            {
                return password;
            }
            set
            {
                password = value;

                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs("Password"));
            }
        }

        public bool RememberMe
        {
            get
            {
                return rememberMe;
            }
            set
            {
                rememberMe = value;

                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs("RememberMe"));
            }
        }

        public ICommand LoginCommand { get; set; }
        public ICommand ForgotPasswordCommand { get; set; }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        public LoginPageViewModel(Action login, Action forgotPassword)
        {
            this.login = login;
            this.forgotPassword = forgotPassword;
            // The commands are built without a can-execute check, so both buttons stay enabled
            // whatever the fields hold.
            LoginCommand = new Command(login);
            ForgotPasswordCommand = new Command(forgotPassword);
        }
    }
}
