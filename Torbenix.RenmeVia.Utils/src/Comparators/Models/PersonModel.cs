/*
 * Two names compared by the stages, which may rewrite them in place.
 */
namespace Torbenix.RenmeVia.Utils.Comparators.Models
{
    public class PersonModel
    {
        public string FirstName { get; set; }

        public string LastName { get; set; }
    }
}
