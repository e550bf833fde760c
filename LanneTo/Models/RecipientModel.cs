/*
 * Adds a display name to a stored comms recipient row.
 */
namespace LanneTo.Models
{
    public class RecipientModel : CommsRecipientDBModel
    {
        public string Name { get; set; }
    }
}
