/*
 * Result passed between stages: overall Success, the stage that matched each name, and the current
 * records.
 */
using Torbenix.RenmeVia.Utils.Comparators.Enums;

namespace Torbenix.RenmeVia.Utils.Comparators.Models
{
    public class CallbackPersonModel
    {
        public bool Success { get; set; }

        public ComparatorUsed FirstNameComparator { get; set; }

        public ComparatorUsed LastNameComparator { get; set; }

        public PersonModel Ours { get; set; }

        public PersonModel Theirs { get; set; }

    }
}
