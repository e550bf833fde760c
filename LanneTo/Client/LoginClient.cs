using LanneTo.Models;

namespace LanneTo.Client
{
    /// <summary>
    /// The signed-in user as the communicator sees it, read from User.Current.
    /// </summary>
    public class LoginClient
    {
        public static LoginClient Instance { get; } = new LoginClient();

        /// <summary>
        /// Null while nobody is signed in.
        /// </summary>
        public LoggedInUserContext loggedInUserContext => User.Current == null ? null : new LoggedInUserContext(User.Current);
    }

    public class LoggedInUserContext
    {
        public ProfileInformation ProfileInformation { get; }

        public LoggedInUserContext(User user)
        {
            ProfileInformation = new ProfileInformation { user_id = user.UserID };
        }
    }

    public class ProfileInformation
    {
        public long user_id { get; set; }

        /// <summary>
        /// The user's web access level; 2 may listen in to a vehicle's communicator.
        /// </summary>
        public int post_role_id { get; set; }
    }
}
