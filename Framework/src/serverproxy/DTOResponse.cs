using System;
using System.Globalization;
using System.Text;

namespace dradaria.agent.framework.serverproxy
{
    /// <summary>
    /// One cooked value of a task result: its name and its value as text.
    /// </summary>
    [Serializable]
    public class T_Cooked
    {
        public string ScanDetail { get; set; }
        public string CookedData { get; set; }
    }

    /// <summary>
    /// The result of one task run: its task id, the local time of the scan, an error message
    /// when the run failed and the cooked values.
    /// </summary>
    [Serializable]
    public class T_Data
    {
        public int? TaskID { get; set; }
        public string LocalScanTime { get; set; }
        public string ErrorMessage { get; set; }
        public T_Cooked[] Cooked { get; set; }
    }

    /// <summary>
    /// What a module hands back to the agent for the server. An empty response carries no data.
    /// </summary>
    [Serializable]
    public class DTOResponse
    {
        public T_Data[] Data { get; private set; }

        public DTOResponse()
        {
            Data = new T_Data[0];
        }

        public DTOResponse(string taskId, string localScanTime, string errorMessage)
        {
            Data = new[]
            {
                new T_Data
                {
                    TaskID = int.Parse(taskId, CultureInfo.InvariantCulture),
                    LocalScanTime = localScanTime,
                    ErrorMessage = errorMessage,
                    Cooked = new T_Cooked[0]
                }
            };
        }

        public DTOResponse(T_Data[] data)
        {
            Data = data ?? new T_Data[0];
        }

        /// <summary>
        /// The whole response as text, one line per task and one per cooked value.
        /// </summary>
        public string dumpToString2()
        {
            StringBuilder sb = new StringBuilder();
            foreach (T_Data data in Data)
            {
                sb.AppendFormat("TaskID={0} LocalScanTime={1} ErrorMessage={2}", data.TaskID, data.LocalScanTime, data.ErrorMessage).AppendLine();
                if (data.Cooked == null)
                    continue;
                foreach (T_Cooked cooked in data.Cooked)
                    sb.AppendFormat("  {0}={1}", cooked.ScanDetail, cooked.CookedData).AppendLine();
            }
            return sb.ToString();
        }
    }
}
