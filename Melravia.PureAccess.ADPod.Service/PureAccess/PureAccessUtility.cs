/*
 * Converts a Pure Access date-time object into a DateTime, returning DateTime.MinValue when the
 * input is null or invalid.
 */
using System;

namespace Melravia.PureAccess.ADPod.Service.PureAccess
{
    public static class PureAccessUtility
    {
        /// <summary>
        /// Invalid components that the DateTime constructor rejects, such as MonthValue 13 or day
        /// 31 in April, give DateTime.MinValue instead of an exception. The result has
        /// DateTimeKind.Unspecified.
        /// </summary>
        public static DateTime ConvertFromPaDateTime(Entity.PureAccess.PADateTime paDateTime)
        {
            try
            {
                if (paDateTime == null)
                    return DateTime.MinValue;

                return new DateTime(paDateTime.Year, paDateTime.MonthValue,
                    paDateTime.DayOfMonth, paDateTime.Hour, paDateTime.Minute, paDateTime.Second);
            }
            catch
            {
                return DateTime.MinValue;
            }
        }
    }
}
