/*
 * Carries a coach message's text together with its color type.
 */
using QuaveRia.Core.Enums;

namespace QuaveRia.Core.Models
{
    public class CoachMessage
    {
        // Public props
        public string Text { get; set; }
        
        public CoachMessageColorType CoachMessageColorType { get; set; }
    }
}
