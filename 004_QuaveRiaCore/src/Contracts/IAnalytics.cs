/*
 * An analytics sink with setup calls (Init, Reset), identity calls (Identify with or without a
 * user id and traits), event calls (Track, Page, Screen) and teardown calls (Flush, Dispose).
 * Events are named by enum members, and the enum members carry their wire text in Description
 * attributes.
 */
using System;
using System.Collections.Generic;
using QuaveRia.Core.Enums;

namespace QuaveRia.Core.Contracts
{
    public interface IAnalytics
    {
        DateTime OnboardingStartDate { get; set; }
        void Init();
        void Reset();
        void Identify();
        void Identify(string userId, Dictionary<string, object> traitsDictionary);

        /// <summary>
        /// Each event dictionary defaults to null, so an implementer must handle a call that has no
        /// properties.
        /// </summary>
        void Track(AnalyticsTrackEventsType trackEventTypeTracked,
            Dictionary<string, object> propertiesDictionary = null);
        void Page(AnalyticsPageEventsType pageEventTypeTracked,
            Dictionary<string, object> propertiesDictionary = null);
        void Screen(AnalyticsPageEventsType pageEventTypeTracked,
            Dictionary<string, object> propertiesDictionary = null);

        void Flush();
        void Dispose();
    }


}
