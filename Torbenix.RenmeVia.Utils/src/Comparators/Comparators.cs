/*
 * Decides whether two person records name the same person by running a chain of comparison stages
 * and stopping at the first stage that matches both names. Compare always runs the base stage. It
 * then runs the transliteration, first-name-only and first-name-any stages in that fixed order,
 * but only those selected in the config flags. Each stage receives the callback model of the stage
 * before, so a name matched earlier keeps its recorded stage, and the possibly rewritten records
 * flow on. Verify is the shared check every stage calls to compare names and record which stage
 * matched each one.
 */
using Common.Logging;
using Torbenix.RenmeVia.Utils.Comparators.Components;
using Torbenix.RenmeVia.Utils.Comparators.Enums;
using Torbenix.RenmeVia.Utils.Comparators.Models;

namespace Torbenix.RenmeVia.Utils.Comparators
{
    public class Comparators
    {
        public static readonly ILog LOGGER = LogManager.GetLogger(typeof(Comparators));

        /// <summary>
        /// The two records under comparison; after each stage they are replaced by that stage's
        /// output, which the log lines below print.
        /// </summary>
        PersonModel Ours;
        PersonModel Theirs;

        public Comparators(PersonModel Ours, PersonModel Theirs)
        {
            this.Ours = Ours;
            this.Theirs = Theirs;
        }
        public CallbackPersonModel Compare(ComparatorConfig comconfig)
        {
            LOGGER.Info($"Starting comparator using config {comconfig}.");
            // When its exact check fails, the base stage normalizes the very PersonModel objects
            // passed in, so the caller's records end up with trimmed, upper-cased names.
            CallbackPersonModel personModel = new BaseComparatorComponent(Ours, Theirs).execute();

            Ours = personModel.Ours;
            Theirs = personModel.Theirs;

            if (personModel.Success)
            {
                LOGGER.Info($"BaseComparator successfull! Firstname: {Ours.FirstName}, LastName: {Ours.LastName} compared with FirstName: {Theirs.FirstName}, LastName: {Theirs.LastName}!");
                return personModel;
            }

            //TransliteratorComparator
            if (comconfig.HasFlag(ComparatorConfig.TransliteratorComparator))
            {
                // Reached only when the base stage failed, so the names are already normalized
                // here. The order of stages is set by these if blocks, not by the flag values;
                // with no flag set, only the base stage runs.
                LOGGER.Info($"Starting TransliteratorComparator.");
                // The previous callback model is handed on, so a name already matched keeps its
                // stamp and only the other name is retried.
                personModel = new TransliteratorComparatorComponent(personModel).execute();
                Ours = personModel.Ours;
                Theirs = personModel.Theirs;

                if (personModel.Success)
                {
                    LOGGER.Info($"TransliteratorComparator successfull! Firstname: {Ours.FirstName}, LastName: {Ours.LastName} compared with FirstName: {Theirs.FirstName}, LastName: {Theirs.LastName}!");
                    return personModel;
                }

            }

            //FirstnameonlyComporator
            if (comconfig.HasFlag(ComparatorConfig.FirstnameonlyComparator))
            {
                LOGGER.Info($"Starting FirstnameonlyComparator.");
                personModel = new FirstnameonlyComparatorComponent(personModel).execute();
                Ours = personModel.Ours;
                Theirs = personModel.Theirs;
                if (personModel.Success)
                {
                    LOGGER.Info($"FirstnameonlyComparator successfull! Firstname: {Ours.FirstName}, LastName: {Ours.LastName} compared with FirstName: {Theirs.FirstName}, LastName: {Theirs.LastName}!");
                    return personModel;
                }


            }


            //FirstnameAnyComparator
            if (comconfig.HasFlag(ComparatorConfig.FirstnameanyComparator))
            {
                LOGGER.Info($"Starting FirstnameanyComparator.");
                personModel = new FirstnameanyComparatorComponent(personModel).execute();
                Ours = personModel.Ours;
                Theirs = personModel.Theirs;
                if (personModel.Success)
                {
                    LOGGER.Info($"FirstnameanyComparator successfull! Firstname: {Ours.FirstName}, LastName: {Ours.LastName} compared with FirstName: {Theirs.FirstName}, LastName: {Theirs.LastName}!");
                    return personModel;
                }

            }

            // When every selected stage fails, the model from the last stage run is returned with
            // Success false, and its comparator fields still show which name matched and in which
            // stage.
            LOGGER.Info($"Comperators failed! Firstname: {Ours.FirstName}, LastName: {Ours.LastName} compared with FirstName: {Theirs.FirstName}, LastName: {Theirs.LastName}!");
            return personModel;
        }


        /// <summary>
        /// Compares, ignoring case, each name whose field is still NotMatch, and stamps it with
        /// used when equal; a name stamped by an earlier call is not compared again. Two null names
        /// count as equal, one null does not. Example: "Anna"/"ANNA" and "Berg"/"Berger" with
        /// MatchExact give FirstNameComparator MatchExact, LastNameComparator NotMatch, Success
        /// false; a later call can then only change the last name's field.
        /// </summary>
        public static CallbackPersonModel Verify(PersonModel Ours, PersonModel Theirs, CallbackPersonModel personModel, ComparatorUsed used)
        {

            if (personModel.FirstNameComparator == ComparatorUsed.NotMatch)
            {
                if (Ours.FirstName?.ToLower() == Theirs.FirstName?.ToLower())
                {
                    personModel.FirstNameComparator = used;


                }
                else
                    LOGGER.Info($"Firstname does not match. Value from Theirs is '{Theirs.FirstName}', value to compare(Ours) to is '{Ours.FirstName}'.");
            }

            if (personModel.LastNameComparator == ComparatorUsed.NotMatch)
            {
                if (Ours.LastName?.ToLower() == Theirs.LastName?.ToLower())
                {

                    personModel.LastNameComparator = used;


                }
                else
                    LOGGER.Info($"LastName does not match. Value from Theirs is '{Theirs.LastName}', value to compare(Ours) to is '{Ours.LastName}'.");

            }

            // Success is set anew on every call, so a model reused across stages reflects only the
            // latest check.
            if (personModel.FirstNameComparator == ComparatorUsed.NotMatch)
            {
                personModel.Success = false;
                return personModel;
            }
            else if (personModel.LastNameComparator == ComparatorUsed.NotMatch)
            {
                personModel.Success = false;
                return personModel;
            }
            else
            {

                personModel.Success = true;
                return personModel;
            }


        }


    }


}
