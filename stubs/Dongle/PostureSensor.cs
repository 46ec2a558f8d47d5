// Part of the sensor stand-in: the JSON command set TalleRix's LBSensor speaks ("NAME arg ...",
// answered by an object whose "CMD" names the command), answered from the stand-in's own state: its
// owner, the activity records the test lays out as a timeline, live values, the buzzer session and
// mode, posture alert settings, coach-vibration length, calibration, posture changes and erase. It
// also reports on its own as the sensor does: POSTURE when the wearer moves, REC when it logs records.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Script.Serialization;
using Peldera.Session;

namespace Peldera.Stubs
{
    public class PostureSensor : StandInSensor
    {
        public const int RecordsPerPage = 4;

        public string Owner;
        public string OwnerMetadata;
        /// <summary>Activity records not yet pulled: t, delta, act, pct.</summary>
        public readonly List<Dictionary<string, object>> Records = new List<Dictionary<string, object>>();
        public int Steps, StepsUntilLastFullHour, Distance, Calories, GoodPostureHours, GoodSecondsThisHour, SecondsThisHour;
        public string Activity = "sit_good";
        public int Angle = 90;
        public int BuzzerMode;
        public bool AlertEnabled = true;
        public int AlertLength = 60, AlertStart = 9 * 3600, AlertEnd = 17 * 3600;
        public int CoachLength = 10, SessionLength = 900;
        public int CalibratedAngle;

        DateTime? _sessionStart;
        int _sessionDuration;
        double _sessionGood;
        DateTime _postureSince = DateTime.Now;

        public PostureSensor(string name, byte lastAddressByte) : base(name, lastAddressByte) { }

        public bool InSession { get { return _sessionStart.HasValue; } }

        /// <summary>
        /// Records the sensor logs, e.g. one 5-minute slot: t (UTC seconds), delta, act, pct.
        /// </summary>
        public void Log(params Dictionary<string, object>[] records)
        {
            lock (Sync) { Records.AddRange(records); }
            Report(new Dictionary<string, object> { { "CMD", "REC" } });
        }

        public static Dictionary<string, object> Record(long t, int delta, string act, int pct)
        {
            return new Dictionary<string, object> { { "t", t }, { "delta", delta }, { "act", act }, { "pct", pct } };
        }

        /// <summary>
        /// The wearer moves: the activity and angle change and the sensor reports the posture.
        /// </summary>
        public void ChangePosture(string activity, int angle)
        {
            Dictionary<string, object> report;
            lock (Sync)
            {
                CountSessionGood();
                Activity = activity;
                Angle = angle;
                report = Posture();
            }
            Report(report);
        }

        bool IsGood { get { return Activity == "sit_good" || Activity == "stand"; } }

        Dictionary<string, object> Posture()
        {
            string value = Activity == "not_worn" || Activity == "inactive" ? "unknown" : IsGood ? "good" : "bad";
            return new Dictionary<string, object> { { "CMD", "POSTURE" }, { "value", value }, { "act", Activity }, { "angle", Angle } };
        }

        void CountSessionGood()
        {
            if (_sessionStart.HasValue && IsGood) _sessionGood += (DateTime.Now - _postureSince).TotalSeconds;
            _postureSince = DateTime.Now;
        }

        protected override Dictionary<string, object> Json(Dictionary<string, object> command)
        {
            string[] words = ((string)command["CMD"]).Split(' ');
            string name = words[0];
            var reply = new Dictionary<string, object> { { "CMD", name } };
            switch (name)
            {
                case "SET_OWNER":
                    if (Owner == null || Owner == words[1]) Owner = words[1];
                    reply["value"] = Owner == words[1] ? "ok" : "owned_by_other";
                    break;
                case "ERASE":
                    Owner = null;
                    OwnerMetadata = null;
                    Records.Clear();
                    break;
                case "SET_META": OwnerMetadata = string.Join(" ", words.Skip(1)); break;
                case "GET_RECS":
                    var page = Records.Take(RecordsPerPage).ToArray();
                    Records.RemoveRange(0, page.Length);
                    reply["recs"] = page;
                    reply["pages"] = (Records.Count + RecordsPerPage - 1) / RecordsPerPage;
                    break;
                case "GET_LIVE":
                    reply = Posture();
                    reply["CMD"] = name;
                    reply["steps"] = Steps; reply["steps_hour"] = StepsUntilLastFullHour; reply["distance"] = Distance;
                    reply["calories"] = Calories; reply["good_hours"] = GoodPostureHours;
                    reply["good_sec_hour"] = GoodSecondsThisHour; reply["sec_hour"] = SecondsThisHour;
                    break;
                case "START_SESSION":
                    _sessionDuration = int.Parse(words[1]) > 0 ? int.Parse(words[1]) : SessionLength;
                    _sessionStart = DateTime.Now;
                    _sessionGood = 0;
                    _postureSince = DateTime.Now;
                    reply["duration"] = _sessionDuration;
                    break;
                case "END_SESSION":
                    CountSessionGood();
                    reply["duration"] = _sessionStart.HasValue ? (int)(DateTime.Now - _sessionStart.Value).TotalSeconds : 0;
                    reply["tgood"] = (int)_sessionGood;
                    _sessionStart = null;
                    break;
                case "KILL_SESSION": _sessionStart = null; break;
                case "GET_SESSION":
                    CountSessionGood();
                    int elapsed = _sessionStart.HasValue ? (int)(DateTime.Now - _sessionStart.Value).TotalSeconds : 0;
                    reply["active"] = _sessionStart.HasValue && elapsed < _sessionDuration;
                    reply["duration"] = _sessionStart.HasValue ? _sessionDuration : 0;
                    reply["remaining"] = _sessionStart.HasValue ? Math.Max(0, _sessionDuration - elapsed) : 0;
                    reply["tgood"] = (int)_sessionGood;
                    break;
                case "SET_SESSION_LENGTH": SessionLength = int.Parse(words[1]); break;
                case "GET_BUZZER_MODE": reply["value"] = BuzzerMode; break;
                case "SET_BUZZER_MODE": BuzzerMode = int.Parse(words[1]); break;
                case "GET_ALERT": reply["value"] = AlertEnabled; break;
                case "SET_ALERT": AlertEnabled = words[1] == "1"; break;
                case "GET_ALERT_LENGTH": reply["value"] = AlertLength; break;
                case "SET_ALERT_LENGTH": AlertLength = int.Parse(words[1]); break;
                case "GET_ALERT_START": reply["value"] = AlertStart; break;
                case "GET_ALERT_END": reply["value"] = AlertEnd; break;
                case "SET_ALERT_TIME": AlertStart = int.Parse(words[1]); AlertEnd = int.Parse(words[2]); break;
                case "GET_COACH_LENGTH": reply["value"] = CoachLength; break;
                case "SET_COACH_LENGTH": CoachLength = int.Parse(words[1]); break;
                case "CALIBRATE":
                    // Only a worn, still sensor can take the current angle as upright.
                    bool worn = Activity != "not_worn" && Activity != "inactive";
                    if (worn) CalibratedAngle = Angle;
                    reply["value"] = worn ? "good" : "failed";
                    break;
                default: return base.Json(command);
            }
            return reply;
        }

        #region Reports

        // The base stand-in queues frames for the host under its link lock and sends them when no
        // other transfer is in flight; reports the sensor makes on its own take the same way.
        void Report(Dictionary<string, object> message)
        {
            var frame = new Packet();
            frame.Start(Constants.LP_PACKET_JSON);
            frame.PutString(new JavaScriptSerializer().Serialize(message));
            frame.Complete();
            lock (Sync)
            {
                if (!IsConnected) return;
                Reply(frame);
                SendToClient();
            }
        }

        #endregion
    }
}
