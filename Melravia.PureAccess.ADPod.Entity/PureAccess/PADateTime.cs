/*
 * Date and time broken into separate fields. Day of week and month are given as text, alongside
 * numeric month, day of month, day of year, year, hour, minute and second.
 */
namespace Melravia.PureAccess.ADPod.Entity.PureAccess
{
    public class PADateTime
    {
        public string DayOfWeek { get; set; }
        public int DayOfMonth { get; set; }
        public int DayOfYear { get; set; }
        public int Year { get; set; }
        public int MonthValue { get; set; }
        public int Minute { get; set; }
        public int Second { get; set; }
        public int Hour { get; set; }
        public string Month { get; set; }
    }
}
