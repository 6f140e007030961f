using System;

namespace Torbenix.RenmeVia.Utils.General
{
    /// <summary>
    /// Collection of utility methods.
    /// </summary>
    public static class UnitsConverter
    {
        /// <summary>
        /// Millimeters per inch.
        /// </summary>
        public const float MILLIMETERS_PER_INCH = 25.4f;

        /// <summary>
        /// Himetrics per inch (a unit of measurement).
        /// </summary>
        public const int HIMETRICS_PER_INCH = 2540;

        /// <summary>
        /// Points per inch.
        /// </summary>
        public const int POINTS_PER_INCH = 72;

        /// <summary>
        /// Converts points to himetrics (a unit of measurement).
        /// </summary>
        /// <param name="points">Points.</param>
        /// <returns>Himetrics.</returns>
        public static int PointsToHimetrics(float points)
        {
            // For example, 72 points is one inch, which is 2540 himetrics.
            return (int)Math.Round(points / POINTS_PER_INCH * HIMETRICS_PER_INCH);
        }

        /// <summary>
        /// Converts points to millimeters.
        /// </summary>
        /// <param name="points">Points.</param>
        /// <returns>Millimeters.</returns>
        public static int PointsToMillimeters(float points)
        {
            // For example, 72 points gives 25.4, rounded to 25 mm.
            return (int)Math.Round(points / POINTS_PER_INCH * MILLIMETERS_PER_INCH);
        }

        /// <summary>
        /// Converts millimeters to points.
        /// </summary>
        /// <param name="millimeters">Millimeters.</param>
        /// <returns>Points.</returns>
        public static float MillimetersToPoints(int millimeters)
        {
            // Float division keeps fractions: 10 mm gives about 28.35 points.
            return (millimeters * POINTS_PER_INCH) / MILLIMETERS_PER_INCH;
        }
    }
}
