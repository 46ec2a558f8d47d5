/*
 * Groups, as static read-only strings, the key names for stored values such as the last owner,
 * last sensor, last uploaded act id, goal sync state and last upload time; the class holds no
 * state.
 */
using TalleRix.Globals;
using System.Data.SQLite;

namespace TalleRix.DataModel.Core
{
    public class LBParamsDatabase
    {
        public LBParamsDatabase()
        {
        }
        public static readonly string KeyLastSeenOwner = "last_owner";

        public static readonly string KeyLastSeenSensorId = "last_sensorid";

        public static readonly string KeyLastUploadedActId = "last_uploaded_act_id";

        public static readonly string KeyLastGoalSync = "last_goal_sync";

        public static readonly string KeyDirtyLocalGoals = "local_goals_dirty";

        public static readonly string KeyLastSuccessfulUploadTime = "last_t_upload";

    }
}
