/*
 * Holds one match result: a position as IPointFloat and a double score, both set by the
 * constructor and writable afterwards.
 */
namespace ComputerVisionLibrary
{
    internal class TemplateMatchResults : ITemplateMatchResults
    {
        public TemplateMatchResults(IPointFloat pos, double matchingScore)
        {
            Position = pos;

            MatchingScore = matchingScore;
        }

        public IPointFloat Position { get; set; }

        public double MatchingScore { get; set; }
    }
}
