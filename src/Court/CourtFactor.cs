/*
 * Holds one labelled court factor: integer biases toward conviction, plea, dismissal and
 * acquittal, and a sentence multiplier that defaults to 1.0.
 */
namespace pdComp.Court
{
    internal class CourtFactor
    {
        public string Label { get; set; }
        public int ConvictionBias { get; set; }
        public int PleaBias { get; set; }
        public int DismissalBias { get; set; }
        public int AcquittalBias { get; set; }
        public double SentenceMultiplier { get; set; } = 1.0;
        public string Note { get; set; }
    }
}
