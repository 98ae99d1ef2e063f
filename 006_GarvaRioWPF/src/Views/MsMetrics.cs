/*
 * A settable data holder for meeting-feature usage figures: integer counts, double percentages, an
 * average AI cost per meeting hour that can be null, and a free-text note about that cost.
 */
namespace GarvaRio.WPF.Views
{
    public sealed class MsMetrics
    {
        public int MeetingsWithTranscript { get; set; }
        public double SummaryOpenedPercent { get; set; }
        public double AskUsedPercent { get; set; }
        public int QuestionsAsked { get; set; }
        public int SearchesRun { get; set; }
        public int SuggestedActions { get; set; }
        public double SuggestedActionsConfirmedPercent { get; set; }
        public int FollowUpsGenerated { get; set; }
        public double? AverageAiCostPerMeetingHour { get; set; }
        public string CostNote { get; set; }
    }
}
