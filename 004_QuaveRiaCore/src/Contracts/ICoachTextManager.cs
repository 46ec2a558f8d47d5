/*
 * Supplies coach messages. It gives single random picks for good posture, bad posture and align
 * affirmation, and two lists of initial texts, one of them a first-time variant.
 */
using System.Collections.Generic;
using QuaveRia.Core.Models;

namespace QuaveRia.Core.Contracts
{
    public interface ICoachTextManager
    {
        CoachMessage GetRandomGoodPostureText();
        CoachMessage GetRandomBadPostureText();
        CoachMessage GetRandomAlignAffirmationText();
        IList<CoachMessage> GetInitialFirstTimeTexts();
        IList<CoachMessage> GetInitialTexts();
    }
}
