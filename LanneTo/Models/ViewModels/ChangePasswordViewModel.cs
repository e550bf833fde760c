/*
 * Holds the three password fields and a command that only raises OnChangePassword. Nothing here
 * compares the new password with the repeated one, so that is left to the handlers.
 */
using System;
using System.Windows.Input;
using Xamarin.Forms;

namespace LanneTo.Models.ViewModels
{
    public class ChangePasswordViewModel
    {
        public string CurrentPassword { get; set; }
        public string NewPassword { get; set; }
        public string RepeatNewPassword { get; set; }

        public event EventHandler<EventArgs> OnChangePassword;

        public ICommand ChangePasswordCommand { get; set; }

        public ChangePasswordViewModel()
        {
            ChangePasswordCommand = new Command(() => OnChangePassword?.Invoke(this, new EventArgs()));
        }
    }
}
