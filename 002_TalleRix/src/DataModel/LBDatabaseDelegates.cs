namespace TalleRix.DataModel
{
    /// <summary>A job run on a database worker thread; args are the job's arguments.</summary>
    public delegate bool LBDatabaseTask(params object[] args);

    /// <summary>Gets the result of a database job.</summary>
    public delegate void LBDatabaseTaskCallback(bool success);

    /// <summary>Called once a terminated database worker has run its last job.</summary>
    public delegate void LBDatabaseWorkerCallback(bool terminated);
}

namespace TalleRix.DataModel.Intersections
{
}
