/*
 * Turns a task request's parameter table into patch-monitoring settings: a required
 * comma-separated patch type list, a priority bucket (high, medium or low) for each update
 * category, and a day threshold for each bucket. The constructor stores the table, reads the type
 * list, fills the buckets from the Priority_ keys and then parses the thresholds.
 * GetDaysBeforeMissingForCategory later maps a category to its bucket's threshold. All state is
 * set in the constructor and never changed afterwards.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using dradaria.agent.framework;
using dradaria.agent.framework.WindowsUpdate;

namespace dradaria.agent.module.PatchMonitoringModule
{
    internal class PatchMonitorTaskParams
    {
        private const string PatchTypeListKey = "Patch_Type_List";
        private const string HighKey = "high";
        private const string MediumKey = "medium";
        private const string LowKey = "low";
        private const string NotMonitoredKey = "not_monitored";
        private const string DaysBeforeMissingHighKey = "Days_Before_Missing_High";
        private const string DaysBeforeMissingMediumKey = "Days_Before_Missing_Medium";
        private const string DaysBeforeMissingLowKey = "Days_Before_Missing_Low";

        private readonly IAgentLog _logger;
        private readonly Hashtable _params;

        private readonly int _daysBeforeMissingHigh;
        private readonly int _daysBeforeMissingMedium;
        private readonly int _daysBeforeMissingLow;

        public int TaskId { get; private set; }
        public string[] TypeList { get; private set; }
        public IEnumerable<Category> PriorityHigh { get; private set; }
        public IEnumerable<Category> PriorityMedium { get; private set; }
        public IEnumerable<Category> PriorityLow { get; private set; }

        public PatchMonitorTaskParams(IAgentLog logger, DTORequest request)
        {
            _logger = logger;
            TaskId = request.TaskID;
            _params = request.getTaskParameter();

            // Every later step reads this table, so construction stops here if the request carries
            // none.
            if (_params == null)
                throw new ArgumentNullException("parameters");

            if (_params.ContainsKey(PatchTypeListKey) && _params[PatchTypeListKey] != null)
            {
                // Empty pieces are dropped, so "a,,b," yields ["a","b"]; a value that is not a
                // string makes the cast throw.
                TypeList = ((string)_params[PatchTypeListKey]).Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries);
            }
            else
            {
                throw new Exception("Missing patch type list parameter");
            }

            // Must run after _params is assigned, since it reads the Priority_ keys from it.
            InitializePriorities();
            // An absent key gives 0; a present value that is not an integer string makes int.Parse
            // throw, so construction fails.
            _daysBeforeMissingHigh = _params.ContainsKey(DaysBeforeMissingHighKey) ? int.Parse((string)_params[DaysBeforeMissingHighKey]) : 0;
            _daysBeforeMissingMedium = _params.ContainsKey(DaysBeforeMissingMediumKey) ? int.Parse((string)_params[DaysBeforeMissingMediumKey]) : 0;
            _daysBeforeMissingLow = _params.ContainsKey(DaysBeforeMissingLowKey) ? int.Parse((string)_params[DaysBeforeMissingLowKey]) : 0;
        }

        /// <summary>
        /// Each category is placed in at most one bucket, so the check order does not change the
        /// result. A category in no bucket gets 0, whether it was not_monitored, had an unknown
        /// value or had no key.
        /// </summary>
        public int GetDaysBeforeMissingForCategory(Category category)
        {
            if (PriorityHigh.Contains(category))
            {
                return _daysBeforeMissingHigh;
            }
            else if (PriorityMedium.Contains(category))
            {
                return _daysBeforeMissingMedium;
            }
            else if (PriorityLow.Contains(category))
            {
                return _daysBeforeMissingLow;
            }
            else
            {
                return 0;
            }
        }

        private void InitializePriorities()
        {
            List<Category> high = new List<Category>();
            List<Category> medium = new List<Category>();
            List<Category> low = new List<Category>();
            // The key is built from each enum value's name, so a value named X is looked up as
            // "Priority_X".
            List<Category> categories = Enum.GetValues(typeof(Category)).Cast<Category>().ToList();

            foreach (Category category in categories)
            {
                string priorityKey = $"Priority_{category}";
                if (_params.ContainsKey(priorityKey))
                {
                    switch ((string)_params[priorityKey])
                    {
                        // Leaves the category out of every bucket, the same as having no key at
                        // all.
                        case NotMonitoredKey:
                            break;
                        case HighKey:
                            high.Add(category);
                            break;
                        case MediumKey:
                            medium.Add(category);
                            break;
                        case LowKey:
                            low.Add(category);
                            break;
                        // Matching is case-sensitive, so "High" lands here; the category is only
                        // logged and ends up unmonitored.
                        default:
                            _logger.ErrorFormat("ctor: Unknown priority: {0}|{1}", priorityKey, _params[priorityKey]);
                            break;
                    }
                }
            }

            // The buckets are published only after the loop has finished filling them.
            PriorityHigh = high;
            PriorityMedium = medium;
            PriorityLow = low;
        }
    }
}
