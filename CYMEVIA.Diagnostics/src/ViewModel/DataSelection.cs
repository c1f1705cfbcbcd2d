/*
 * Persists which diagnostics tasks are selected, as an XML file in the working directory, so a
 * selection can carry over to the next run. SaveState writes one task element per selected task,
 * keyed by description and category tag; LoadState clears ShouldExecute on any task not listed and
 * never sets it; ResetState deletes the file. Each public method logs and swallows its exceptions,
 * so callers are not interrupted by file or XML errors.
 */
namespace CYMEVIA.Diagnostics.ViewModel
{
    #region

    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Xml.Linq;

    using log4net;

    using CYMEVIA.Diagnostics.Model;

    #endregion

    internal class DataSelection
    {
        /// <summary>
        /// Resolved once, from the current directory at the time the type is first used; later
        /// directory changes do not move the file.
        /// </summary>
        private static readonly string ConfigFilePath = Path.Combine(Directory.GetCurrentDirectory(), DataSelectionConfigFile);
        private static readonly ILog Log = LogManager.GetLogger(typeof(DataSelection));

        private const string DataSelectionConfigFile = "DiagnosticsSelectionState.xml";
        private const string TaskElementName = "task";
        private const string CategoryAttributeName = "category";
        private const string DescriptionAttributeName = "description";

        public static void ResetState()
        {
            try
            {
                Log.Info(string.Format("Reset diagnostics data selection state (removing '{0}' file).", ConfigFilePath));
                if (File.Exists(ConfigFilePath))
                {
                    File.Delete(ConfigFilePath);
                }
            }
            catch (Exception ex)
            {
                Log.Error(string.Format("Error while deleting  diagnostics data selection config file '{0}'.", ConfigFilePath), ex);
            }
        }

        public static void SaveState(IEnumerable<TaskViewModel> tasks)
        {
            try
            {
                Log.Info(string.Format("Saving diagnostics data selection state to '{0}' file.", ConfigFilePath));
                // Null tasks write nothing and leave any earlier file in place.
                if (tasks == null)
                {
                    return;
                }

                var selectedTasks = tasks.Where(t => t.ShouldExecute);
                var root = new XElement("configuration");

                foreach (var task in selectedTasks)
                {
                    // Unselected tasks are omitted, so absence from the file is what marks a task
                    // as deselected on the next load.
                    root.Add(new XElement(TaskElementName,
                                          new XAttribute(DescriptionAttributeName, task.Description),
                                          new XAttribute(CategoryAttributeName, task.CategoryTag)));
                }

                var doc = new XDocument(root);

                doc.Save(ConfigFilePath);

            }
            catch (Exception ex)
            {
                Log.Error(string.Format("Error while saving  diagnostics data selection state to '{0}' file.", ConfigFilePath), ex);
            }
        }

        public static void LoadState(IEnumerable<TaskViewModel> tasks)
        {
            try
            {
                Log.Info(string.Format("Loading diagnostics data selection state from '{0}' file.", ConfigFilePath));
                var document = GetConfigurationDocument();
                // No file, an unreadable file or null tasks leave every task's selection
                // untouched.
                if (document == null || document.Root == null || tasks == null)
                {
                    return;
                }

                var selectedTaskElements = document.Root.Elements(TaskElementName).ToArray();
                foreach (var task in tasks)
                {
                    // A task keeps its current state if some element matches it; otherwise it is
                    // deselected.
                    if (selectedTaskElements.FirstOrDefault(t => IsTaskSelected(t, task)) == null)
                    {
                        task.ShouldExecute = false;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(string.Format("Error while loading  diagnostics data selection state from '{0}' file.", ConfigFilePath), ex);
            }
        }

        private static XDocument GetConfigurationDocument()
        {
            try
            {
                if (!File.Exists(ConfigFilePath))
                {
                    Log.Info(string.Format("Diagnostics data selection config file '{0}' does not exist. Default state (selected all) will be applied", ConfigFilePath));
                    return null;
                }

                return XDocument.Load(ConfigFilePath);

            }
            catch (Exception ex)
            {
                Log.Error(string.Format("Error while loading '{0}' file.", ConfigFilePath), ex);
                return null;
            }
        }

        /// <summary>
        /// Both attributes must be present and equal the task's values exactly, with case-sensitive
        /// string comparison; an element missing either attribute never matches.
        /// </summary>
        private static bool IsTaskSelected(XElement taskElement, TaskViewModel taskViewModel)
        {
            var descriptionAttribute = taskElement.Attribute(DescriptionAttributeName);
            var categoryAttribute = taskElement.Attribute(CategoryAttributeName);

            return descriptionAttribute != null
                   && categoryAttribute != null
                   && taskViewModel.Description == descriptionAttribute.Value
                   && taskViewModel.CategoryTag == categoryAttribute.Value;
        }
    }
}
