/*
 * Tests the staged name comparison. Comparators(ours, theirs).Compare(config) returns a
 * CallbackPersonModel with an overall Success and, for each of the first and last name, the
 * ComparatorUsed stage that matched it, or NotMatch. The rows show that an exact match ignores
 * case, that whitespace is normalized, that transliteration maps Müller to MUELLER and Loïc to
 * LOIC, that a first name matches on one shared given name, and that null last names match
 * exactly. The static Verify is checked separately: it keeps a tag already set in the model.
 */
using Torbenix.RenmeVia.Utils.Comparators;
using Torbenix.RenmeVia.Utils.Comparators.Enums;
using Torbenix.RenmeVia.Utils.Comparators.Models;
using Xunit;

namespace Torbenix.Tests.Library
{
    public class ComparatorsTests
    {
        /// <summary>
        /// Sets the three optional stage flags; exact matching and normalization have no flag here,
        /// yet the rows show that they run.
        /// </summary>
        private const ComparatorConfig All = ComparatorConfig.TransliteratorComparator | ComparatorConfig.FirstnameonlyComparator | ComparatorConfig.FirstnameanyComparator;

        /// <summary>
        /// In the fourth row "Peter" is one of "Johann Peter"; in the fifth the names share only
        /// "Anna"; in the seventh the names share no part, whatever the spacing or hyphens.
        /// </summary>
        [Theory]
        [InlineData("Anna", "Huber", "anna", "HUBER", true, ComparatorUsed.MatchExact, ComparatorUsed.MatchExact)]
        [InlineData(" Anna\t", "Huber", "ANNA", "Huber", true, ComparatorUsed.NormalizeComparator, ComparatorUsed.MatchExact)]
        [InlineData("Loïc", "Müller", "LOIC", "MUELLER", true, ComparatorUsed.TransliteratorComparator, ComparatorUsed.TransliteratorComparator)]
        [InlineData("Johann Peter", "Huber", "Peter", "Huber", true, ComparatorUsed.FirstnameonlyComparator, ComparatorUsed.MatchExact)]
        [InlineData("Eva-Maria Anna", "Huber", "Lisa Anna", "Huber", true, ComparatorUsed.FirstnameanyComparator, ComparatorUsed.MatchExact)]
        [InlineData("Anna", "Huber", "Berta", "Huber", false, ComparatorUsed.NotMatch, ComparatorUsed.MatchExact)]
        [InlineData("Anna  Maria", "Huber", "Eva - Lisa", "Huber", false, ComparatorUsed.NotMatch, ComparatorUsed.MatchExact)]
        [InlineData("Anna", null, "Berta", null, false, ComparatorUsed.NotMatch, ComparatorUsed.MatchExact)]
        public void CompareTellsWhichStageMatchedEachName(string ourFirst, string ourLast, string theirFirst, string theirLast,
            bool success, ComparatorUsed firstName, ComparatorUsed lastName)
        {
            var ours = new PersonModel { FirstName = ourFirst, LastName = ourLast };
            var theirs = new PersonModel { FirstName = theirFirst, LastName = theirLast };

            // Success needs both names to match: in the last row the null last names match, but
            // Anna and Berta do not.
            CallbackPersonModel result = new Comparators(ours, theirs).Compare(All);

            Assert.Equal(success, result.Success);
            Assert.Equal(firstName, result.FirstNameComparator);
            Assert.Equal(lastName, result.LastNameComparator);
        }

        [Fact]
        public void StagesLeftOutOfTheConfigDoNotRun()
        {
            var result = new Comparators(new PersonModel { FirstName = "Anna", LastName = "Müller" },
                new PersonModel { FirstName = "Anna", LastName = "Mueller" }).Compare(ComparatorConfig.FirstnameanyComparator);

            // Without the transliteration flag, Müller and Mueller are not matched, so the whole
            // comparison fails.
            Assert.False(result.Success);
            Assert.Equal(ComparatorUsed.NotMatch, result.LastNameComparator);
        }

        [Fact]
        public void VerifyKeepsEarlierTagsAndMatchesNullNames()
        {
            // The model comes in with the first name already tagged MatchExact.
            var model = new CallbackPersonModel { FirstNameComparator = ComparatorUsed.MatchExact };
            var result = Comparators.Verify(new PersonModel { FirstName = "X", LastName = null },
                new PersonModel { FirstName = "Y", LastName = null }, model, ComparatorUsed.FirstnameanyComparator);

            // Success is true although X and Y differ: Verify keeps the earlier first-name tag,
            // and the two null last names match and are tagged with the stage passed in.
            Assert.True(result.Success);
            Assert.Equal(ComparatorUsed.MatchExact, result.FirstNameComparator);
            Assert.Equal(ComparatorUsed.FirstnameanyComparator, result.LastNameComparator);
        }
    }
}
