/*
 * Parses a text block of lines shaped "Key|text|color" into six message lists when the object is
 * built, then serves them on request. Each random getter hands its list and its category's
 * previous pick to GetRandomText, then stores the result, so the same message never comes twice in
 * a row from one category unless only one exists. GetRandomText works by changing the stored
 * lists, so the lists are shared state between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuaveRia.Core.Contracts;
using QuaveRia.Core.Enums;
using QuaveRia.Core.Models;

namespace QuaveRia.Core.Impls
{
    public class CoachTextFromFile : ICoachTextManager
    {
        /// <summary>
        /// Keys are matched with StartsWith, so a line only has to begin with the key; anything
        /// before the first '|' is not checked further.
        /// </summary>
        private const string GoodPostureRandom = "GoodPostureRandom";
        private const string BadPostureRandom = "BadPostureRandom";
        private const string AlignRandom = "AlignRandom";
        private const string StartFirstTime = "StartFirstTime";
        private const string StartNextTimeRandom = "StartNextTimeRandom";
        private const string StartNextTimeEnd = "StartNextTimeEnd";

        private readonly string _data;

        private IList<CoachMessage> _goodPostureCoachMessages;
        private IList<CoachMessage> _badPostureCoachMessages;
        private IList<CoachMessage> _alignMessages;
        private IList<CoachMessage> _startFirstTimeMessages;
        private IList<CoachMessage> _startNextTimeMessages;
        private IList<CoachMessage> _startNextTimeEndMessages;

        /// <summary>
        /// Last message returned per category, left out of the next draw.
        /// </summary>
        private CoachMessage _previousGoodPostureCoachMessage;
        private CoachMessage _previousBadPostureCoachMessage;
        private CoachMessage _previousAlignCoachMessage;
        private CoachMessage _previousNextTimeCoachMessage;

        private readonly Random _rand;

        public CoachTextFromFile(string data)
        {
            _data = data;
            _rand = new Random();
            // Parsing happens here, so _data must be non-null or Split throws.
            ExtractData();
        }

        private void ExtractData()
        {
            _goodPostureCoachMessages = ExtractLines(GoodPostureRandom);
            _badPostureCoachMessages = ExtractLines(BadPostureRandom);
            _alignMessages = ExtractLines(AlignRandom);
            _startFirstTimeMessages = ExtractLines(StartFirstTime);
            _startNextTimeMessages = ExtractLines(StartNextTimeRandom);
            _startNextTimeEndMessages = ExtractLines(StartNextTimeEnd);
        }

        private List<CoachMessage> ExtractLines(string keyWord)
        {
            // Splits on CRLF or LF, so either line ending works.
            var lines = _data.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None).Where(p => p.StartsWith(keyWord));
            var result = new List<CoachMessage>();

            foreach (var line in lines)
            {
                // E.g. "BadPostureRandom|Sit up|r" gives Text "Sit up", colour Red. A line with no
                // '|' is skipped, a missing third field means Blue, and fields after the third are
                // ignored.
                var components = line.Split('|');
                if (components.Count() >= 2)
                {
                    result.Add(new CoachMessage
                        {
                            Text = components[1],
                            CoachMessageColorType = (components.Count() >= 3) ? GetFromString(components[2]) : CoachMessageColorType.Blue // default will be blue
                        });
                }
            }

            return result;
        }
        
        /// <summary>
        /// Only a bare g/G or r/R is recognised; any other value, including one with spaces around
        /// it, gives Blue.
        /// </summary>
        private CoachMessageColorType GetFromString(string str)
        {
            switch (str)
            {
                case "g" :
                case "G" :
                    return CoachMessageColorType.Green;
                case "r" :
                case "R" :
                    return CoachMessageColorType.Red;
                default:
                    return CoachMessageColorType.Blue;
            }
        }
        
        public CoachMessage GetRandomGoodPostureText()
        {
            var result = GetRandomText(_goodPostureCoachMessages, _previousGoodPostureCoachMessage);
            _previousGoodPostureCoachMessage = result;
            return result;
        }

        public CoachMessage GetRandomBadPostureText()
        {
            var result = GetRandomText(_badPostureCoachMessages, _previousBadPostureCoachMessage);
            _previousBadPostureCoachMessage = result;
            return result;
        }

        public CoachMessage GetRandomAlignAffirmationText()
        {
            var result = GetRandomText(_alignMessages, _previousAlignCoachMessage);
            _previousAlignCoachMessage = result;
            return result;
        }

        /// <summary>
        /// Draws only from the StartNextTimeRandom lines and has its own previous-pick memory.
        /// </summary>
        public CoachMessage GetRandomInitialText()
        {
            var result = GetRandomText(_startNextTimeMessages, _previousNextTimeCoachMessage);
            _previousNextTimeCoachMessage = result;
            return result;
        }

        /// <summary>
        /// Removes the previous pick, draws uniformly from the rest, then adds it back at the end.
        /// E.g. [A,B,C] with previous B draws from [A,C] and leaves [A,C,B]. The order change does
        /// not affect later uniform draws.
        /// </summary>
        private CoachMessage GetRandomText(IList<CoachMessage> coachMessages, CoachMessage previousMessage)
        {
            // With fewer than two texts there is nothing to pick from: the only one, or a blank one.
            if (coachMessages.Count < 2)
            {
                return coachMessages.FirstOrDefault() ?? new CoachMessage { Text = string.Empty };
            }

            if (previousMessage != null)
            {
                coachMessages.Remove(previousMessage);
            }
            
            var result = coachMessages[_rand.Next(coachMessages.Count)];

            if (previousMessage != null)
            {
                coachMessages.Add(previousMessage);
            }

            return result;
            
        }

        /// <summary>
        /// Returns the stored list itself, so changes made by the caller reach later calls.
        /// </summary>
        public IList<CoachMessage> GetInitialFirstTimeTexts()
        {
            return _startFirstTimeMessages;
        }

        public IList<CoachMessage> GetInitialTexts()
        {
            // One random next-time message first, then the StartNextTimeEnd messages. Union drops
            // any entry equal to one already included.
            return new List<CoachMessage> {GetRandomInitialText()}.Union(_startNextTimeEndMessages).ToList();
        }
    }
}
