/*
 * Wraps a list of LoginResult entries, and the list is null until it is assigned.
 */
using System.Collections.Generic;
using Xamarin.Forms.Internals;

namespace LanneTo.Models
{
    public class LoginResultCollection
    {
        public List<LoginResult> Products { get; set; }
    }
}
