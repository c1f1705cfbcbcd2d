namespace CYMEVIA.Diagnostics.ViewModel
{
    #region

    using System.Collections.Generic;
    using System.Linq;

    using CYMEVIA.Diagnostics.Model;

    #endregion

    /// <summary>
    /// One engine task; its selection is the task's own ShouldExecute, so the engine runs what is
    /// selected here.
    /// </summary>
    internal class TaskViewModel : ViewModelBase
    {
        private readonly DiagnosticsTask _task;

        public TaskViewModel(DiagnosticsTask task)
        {
            _task = task;
            CategoryNames = task.Categories.ToList();
        }

        public string Description
        {
            get { return _task.Description; }
        }

        public IList<string> CategoryNames { get; private set; }

        /// <summary>
        /// Tells tasks of the same description in other categories apart in the saved selection.
        /// </summary>
        public string CategoryTag
        {
            get { return string.Join(";", CategoryNames); }
        }

        public bool ShouldExecute
        {
            get { return _task.ShouldExecute; }
            set
            {
                if (_task.ShouldExecute != value)
                {
                    _task.ShouldExecute = value;
                    OnPropertyChanged("ShouldExecute");
                }
            }
        }
    }
}
