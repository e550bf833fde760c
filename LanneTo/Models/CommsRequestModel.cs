/*
 * Groups two status enums. CommsRequestStatus runs from NOT_SENT through sending to a response,
 * cancellation, failure or timeout, and ListenInActiveStatus records whether listen-in is active.
 */
namespace LanneTo.Models
{
    public class CommsRequestModel
    {
        public enum CommsRequestStatus
        {
            NOT_SENT = 0,
            SENDING = 1,
            SENT = 2,
            RESPONSE_RECEIVED = 3,
            CANCELLED = 4,
            FAILED = 5,
            TIMEOUT = 6
        }

        public enum ListenInActiveStatus
        {
            ACTIVE = 1,
            INACTIVE = 2,
            FAILED = 3
        }
    }
}
