namespace MobiBackupCE.Elements
{
    /// <summary>
    /// Selects what a fsReport.Notify call reports: the directories processed or the progress of the items.
    /// </summary>
    public class Reportselector
    {
        public enum EnumReport
        {
            processes,
            progress
        }
    }
}
