namespace CYMEVIA.Diagnostics.Model
{
    #region

    using System.Collections.Generic;

    #endregion

    /// <summary>
    /// A named group of diagnostics tasks, as read from a task definition file.
    /// </summary>
    public class TaskGroup
    {
        public string Description { get; set; }

        public List<DiagnosticsTask> Tasks { get; set; }
    }
}
