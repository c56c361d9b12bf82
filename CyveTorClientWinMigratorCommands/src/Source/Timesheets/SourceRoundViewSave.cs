/*
 * Mutable holder for saved timesheet rounding settings, each a plain get/set property with no
 * validation.
 */
using Oblatix.CyveTor.Shared.TimeSheet;

namespace CyveTor.Client.Win.Migrator.Commands.Migrate.Source.Timesheets
{
    public class SourceRoundViewSave
    {
        /// <summary>
        /// Defaults to false, so a new instance has rounding off until it is set.
        /// </summary>
        private bool enableRounding;
        private int roundingPrecision;
        private RoundingOption roundingOption;
        private bool neverRoundToZero;

        public bool EnableRounding
        {
            get { return enableRounding; }
            set { enableRounding = value; }
        }

        public int RoundingPrecision
        {
            get { return roundingPrecision; }
            set { roundingPrecision = value; }
        }

        public RoundingOption RoundingOption
        {
            get { return roundingOption; }
            set { roundingOption = value; }
        }

        public bool NeverRoundToZero
        {
            get { return neverRoundToZero; }
            set { neverRoundToZero = value; }
        }
    }
}
