namespace CYMEVIA.Diagnostics.ViewModel
{
    #region

    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Linq;

    #endregion

    /// <summary>
    /// A named set of tasks with a three-state selection: true when all are selected, false when
    /// none, null when some.
    /// </summary>
    internal abstract class TaskContainerViewModel : ViewModelBase
    {
        protected TaskContainerViewModel(string description, IEnumerable<TaskViewModel> tasks)
        {
            Description = description;
            Tasks = tasks.ToList();
            foreach (var task in Tasks)
            {
                task.PropertyChanged += task_PropertyChanged;
            }
        }

        public string Description { get; private set; }

        public IList<TaskViewModel> Tasks { get; private set; }

        public int ActiveTasksCount
        {
            get { return Tasks.Count(t => t.ShouldExecute); }
        }

        public bool? ShouldExecute
        {
            get
            {
                var active = ActiveTasksCount;
                return active == Tasks.Count ? true : active == 0 ? (bool?)false : null;
            }
            set
            {
                foreach (var task in Tasks)
                {
                    task.ShouldExecute = value == true;
                }
            }
        }

        private void task_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "ShouldExecute")
            {
                OnPropertyChanged("ShouldExecute");
                OnPropertyChanged("ActiveTasksCount");
            }
        }
    }

    internal class TaskGroupViewModel : TaskContainerViewModel
    {
        public TaskGroupViewModel(Model.TaskGroup group)
            : base(group.Description, group.Tasks.Select(t => new TaskViewModel(t)))
        {
        }
    }

    internal class TaskCategoryViewModel : TaskContainerViewModel
    {
        public TaskCategoryViewModel(string description, IEnumerable<TaskViewModel> tasks)
            : base(description, tasks)
        {
        }
    }
}
