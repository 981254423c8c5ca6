/*
 * Wraps a list of PA-to-AD field name pairs under Result. The list is null until assigned.
 */
using System.Collections.Generic;
namespace Melravia.PureAccess.ADPod.Entity.PureAccess
{
    public class FieldMapping
    {
        public List<ResultWrapper> Result { get; set; }

        
        public class ResultWrapper
        {
            public string PAField { get; set; }
            public string ADField { get; set; }
        }
    }
}
